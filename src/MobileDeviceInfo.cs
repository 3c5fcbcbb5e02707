/*
 * Holds the three device facts that MobileDeviceManagement.GetDeviceInfo gathers over RAPI. They
 * are fixed at construction and exposed read-only for Program to print.
 */
using System;

namespace MobileDeviceManager
{
    public class MobileDeviceInfo
    {
        string platform;
        int version;
        MobileDeviceManagement.PROCESSOR_ARCHITECTURE processorType;

        public MobileDeviceInfo(string platform, int version, MobileDeviceManagement.PROCESSOR_ARCHITECTURE processorType)
        {
            this.platform = platform;
            this.version = version;
            this.processorType = processorType;
        }

        public string Platform
        {
            get { return platform; }
        }
        public int Version
        {
            get { return version; }
        }
        public MobileDeviceManagement.PROCESSOR_ARCHITECTURE ProcessorType
        {
            get { return processorType; }
        }
        /// <summary>
        /// Casts through ushort, the enum's base type, so ARM gives 5 and UNKNOWN gives 65535;
        /// Program prints this number.
        /// </summary>
        public int ProcessorTypeInt
        {
            get{ return (ushort)processorType; }
        }

    }
}

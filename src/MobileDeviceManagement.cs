/*
 * Wraps the desktop RAPI library so a desktop program can work with a connected Windows CE device:
 * connect, copy files in both directions, check for and delete files, create folder paths, read
 * platform and processor facts, and start programs. Connect must succeed first; it sets the
 * connected flag that the copy, folder and device-info methods check, and Disconnect clears it.
 * Failures are reported by returning false, null or MY_BOOLEAN.ERROR with a message left in
 * lastError. That message comes from exception text or from GetLastError, which reads the RAPI
 * error, then the device's last error, and turns the code into text with FormatMessage. Copies
 * move data in BUFFER_SIZE chunks through device file handles opened with CeCreateFile.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
namespace MobileDeviceManager
{
    public class MobileDeviceManagement
    {
        //Platform:
        #region Platform

        struct RAPIINIT
        {
            /// <summary>
            /// Must hold the struct's own size before CeRapiInitEx is called; Connect fills it from
            /// Marshal.SizeOf.
            /// </summary>
            public int cbsize;
            /// <summary>
            /// Event handle that CeRapiInitEx signals once the asynchronous connection attempt has
            /// finished, whether or not it succeeded.
            /// </summary>
            public IntPtr heRapiInit;
            /// <summary>
            /// Zero means the connection succeeded; it is set only once heRapiInit is signaled, so
            /// Connect waits on that first.
            /// </summary>
            public uint hrRapiInit;
        }

        /// <summary>
        /// Starts the connection without blocking; the outcome comes back later through the
        /// heRapiInit and hrRapiInit fields of the passed struct.
        /// </summary>
        [DllImport("rapi.dll")]
        static extern void CeRapiInitEx(ref RAPIINIT pRapiInit);

        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessID;
            public int dwThreadID;
        }

        /// <summary>
        /// Starts a program on the device; a zero return means failure, and on success pi receives
        /// process and thread handles that the caller closes.
        /// </summary>
        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern Int32 CeCreateProcess(string pszImageName,
          string pszCmdLine, IntPtr psaProcess, IntPtr psaThread,
          bool fInheritHandles, Int32 fdwCreate, IntPtr pvEnvironment,
          IntPtr pszCurDir, IntPtr psiStartInfo, ref PROCESS_INFORMATION pi);

        public enum REGTYPE : uint
        {
            REG_NONE = 0,		/* No value type */
            REG_SZ = 1,		/* Unicode nul terminated string */
            REG_EXPAND_SZ = 2,                  /* Nul terminated string w/environment var */
            REG_BINARY = 3,		/* Free form binary */
            REG_DWORD = 4,		/* 32-bit number */
            REG_DWORD_LITTLE_ENDIAN = 4,        /* 32-bit number (same as REG_DWORD) */
            REG_DWORD_BIG_ENDIAN = 5,           /* 32-bit number */
            REG_LINK = 6,		/* Symbolic Link (unicode) */
            REG_MULTI_SZ = 7,           /* Multiple Unicode strings */
            REG_RESOURCE_LIST = 8             /* Resource list in the resource map */
        }

        public enum HKEY : uint
        {
            CLASSES_ROOT = 0x80000000,
            CURRENT_USER = 0x80000001,
            LOCAL_MACHINE = 0x80000002,
            USERS = 0x80000003

        }
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 CeRegOpenKeyEx(HKEY hkey,
          [MarshalAs(UnmanagedType.LPWStr)] String lpSubKey, Int32 ulOptions,
          UInt32 samDesired, out uint phkResult);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 CeRegQueryValueEx(UInt32 hKey,
          [MarshalAs(UnmanagedType.LPWStr)] String lpValueName, Int32 lpReserved,
          ref REGTYPE lpType, [MarshalAs(UnmanagedType.LPArray)] Byte[] lpData,
          ref Int32 lpchData);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern Int32 CeRegCloseKey(UInt32 hkey);

        [DllImport("rapi.dll")]
        static extern Int32 CeRapiGetError();
        [DllImport("rapi.dll")]
        static extern Int32 CeGetLastError();

        [DllImport("rapi.dll")]
        static extern Int32 CeRapiUninit();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern UInt32 WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);

        /// <summary>
        /// WaitForSingleObject returns this when the handle was signaled; a timeout or failure
        /// returns another value, which Connect treats as no connection.
        /// </summary>
        const UInt32 WAIT_OBJECT_0 = 0;

        #endregion

        //File Management:
        #region File Management

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CE_FIND_DATA
        {
            /// <summary>
            /// Field order and sizes mirror the native find-data record so CeFindFirstFile can fill
            /// it in place; FileExists and MakeDir use only the returned handle, not these fields.
            /// </summary>
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwOID;
            /// <summary>
            /// Native offset 40 follows the ten 4-byte words above; 260 characters is the MAX_PATH
            /// buffer length for the name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Name;
        }

        /// <summary>
        /// Combined with | for read-write access when SendFileAndRename creates the device file;
        /// GetFileAndRename asks for read access alone.
        /// </summary>
        [Flags]
        private enum ACCESS : uint
        {
            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000,
        }

        private enum CREATION_DISPOSITION : short
        {
            CREATE_NEW = 1,                     // Create a new file. Function fails if file already exists
            CREATE_ALWAYS = 2,                  // Create a new file. If file already exists it is overwritten
            OPEN_EXISTING = 3,                  // Open a file. Function fails if the file doesn't exists
            OPEN_ALWAYS = 4,                    // Open a file. If file doesn't exists it is created
        }

        private enum FILE_ATTRIBUTE : int
        {
            NORMAL = 0x00000080,
            DIRECTORY = 0x00000010,
            TEMPORARY = 0x00000100,
        }

        /// <summary>
        /// Device handles here are Int32, so comparing one with this long widens it and -1 still
        /// matches; any other value is taken as an open handle.
        /// </summary>
        const long INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Returns a device file handle or -1; the share mode 0 that both copy methods pass opens
        /// the file for this handle alone.
        /// </summary>
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 CeCreateFile(String lpFileName,
          UInt32 dwDesiredAccess, Int32 dwShareMode, Int32 lpSecurityAttributes,
          Int32 dwCreationDisposition, FILE_ATTRIBUTE dwFlagsAndAttributes,
          Int32 hTemplateFile);

        /// <summary>
        /// Returns zero on failure; otherwise nNumberOfBytesWritten reports how many bytes reached
        /// the device, which SendFileAndRename compares with the count it asked for.
        /// </summary>
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 CeWriteFile(Int32 hFile, Byte[] lpBuffer,
          Int32 nNumberOfBytesToWrite, out Int32 nNumberOfBytesWritten,
          Int32 lpOverlapped);

        /// <summary>
        /// Returns zero on failure; a nonzero return with lpNumberOfbytesRead equal to 0 marks end
        /// of file, which ends the loop in GetFileAndRename.
        /// </summary>
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern Int32 CeReadFile(Int32 hFile, Byte[] lpBuffer,
          Int32 nNumberOfbytesToRead, out Int32 lpNumberOfbytesRead,
          Int32 lpOverlapped);

        [DllImport("rapi.dll")]
        private static extern Boolean CeCloseHandle(Int32 hObject);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        static extern Boolean CeCreateDirectory(String lpPathName,
          IntPtr lpSecurityAttributes);

        /// <summary>
        /// Returns a search handle, or -1 when nothing matches or the call fails; a returned handle
        /// is closed with CeFindClose.
        /// </summary>
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        static extern Int32 CeFindFirstFile(String lpFileName,
          ref CE_FIND_DATA lpFindFileData);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern Int32 CeDeleteFile(String lpPathName);

        [DllImport("rapi.dll")]
        static extern Boolean CeFindClose(Int32 hFindFile);

        /// <summary>
        /// Chunk size for both copy directions, 10,240 bytes: a 25,000-byte file goes over in three
        /// writes of 10,240, 10,240 and 4,520 bytes.
        /// </summary>
        private const int BUFFER_SIZE = 10 * 1024;

        /// <summary>
        /// Message from the most recent failure; each failing method overwrites it, and some prefix
        /// context onto the message an inner call left, as SendFileAndRename does after DeleteFile.
        /// </summary>
        private string lastError = "";
        #endregion

        //Platform Management:
        #region Platform Management

        public enum PROCESSOR_ARCHITECTURE : ushort
        {
            /// <summary>
            /// Declared ushort because the native SYSTEM_INFO keeps the architecture in a 16-bit
            /// field; MobileDeviceInfo.ProcessorTypeInt exposes the raw number.
            /// </summary>
            MIPS = 1,
            INTEL = 0,
            SHX = 4,
            ARM = 5,
            UNKNOWN = 0xffff
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CEOSVERSIONINFO
        {
            /// <summary>
            /// Must be set to the struct size before CeGetVersionEx, as GetDeviceInfo does.
            /// </summary>
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            /// <summary>
            /// Follows the five uint fields above, at native offset 20; 128 characters is the size
            /// of the service pack string buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        struct SYSTEM_INFO
        {
            /// <summary>
            /// This 16-bit field plus reserved fill the first 32 bits of the native record, so
            /// pageSize and the fields after it line up with the native layout.
            /// </summary>
            public PROCESSOR_ARCHITECTURE processorArchitecture;
            ushort reserved;
            public System.UInt32 pageSize;
            public IntPtr minimumApplicationAddress;
            public IntPtr maximumApplicationAddress;
            public IntPtr activeProcessorMask;
            public System.UInt32 numberOfProcessors;
            public System.UInt32 processorType;
            public System.UInt32 allocationGranularity;
            public System.UInt16 processorLevel;
            public System.UInt16 processorRevision;
        }

        /// <summary>
        /// Returns zero on failure, which GetDeviceInfo turns into a null result.
        /// </summary>
        [DllImport("rapi.dll")]
        private static extern Int32 CeGetVersionEx(ref CEOSVERSIONINFO ceosver);

        [DllImport("rapi.dll")]
        private static extern void CeGetSystemInfo(ref SYSTEM_INFO info);

        #endregion        

        #region Connection Management

        /// <summary>
        /// Declared without CharSet, so the ANSI entry point is used and the text it allocates is
        /// read back with PtrToStringAnsi in ErrorCodeToString.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern uint FormatMessage(uint dwFlags, IntPtr lpSource,
           uint dwMessageId, uint dwLanguageId, ref IntPtr lpBuffer, uint nSize, string[] Arguments);

        /// <summary>
        /// Releases the buffer FormatMessage allocates when called with ALLOCATE_BUFFER.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem);

        /// <summary>
        /// Three-way result for a yes/no answer that can also fail: ERROR means the answer is
        /// unknown and LastError holds the reason. Program prints these numbers as its result
        /// codes.
        /// </summary>
        public enum MY_BOOLEAN
        {
            ERROR = -1,
            NO = 0,
            YES = 1
        }

        private enum FORMAT_MESSAGE : uint
        {
            /// FORMAT_MESSAGE_ALLOCATE_BUFFER flag
            ALLOCATE_BUFFER = 0x00000100,
            /// FORMAT_MESSAGE_IGNORE_INSERTS flag
            IGNORE_INSERTS = 0x00000200,
            /// FORMAT_MESSAGE_FROM_SYSTEM flag
            FROM_SYSTEM = 0x00001000,
            /// FORMAT_MESSAGE_ARGUMENT_ARRAY flag
            ARGUMENT_ARRAY = 0x00002000,
            /// FORMAT_MESSAGE_FROM_HMODULE flag
            FROM_HMODULE = 0x00000800,
            /// FORMAT_MESSAGE_FROM_STRING flag
            FROM_STRING = 0x00000400
        }

        #endregion

        /// <summary>
        /// Set only by Connect and cleared by Disconnect; SendFileAndRename, GetFileAndRename,
        /// MakeDir and GetDeviceInfo return failure while it is false, while DeleteFile, FileExists
        /// and LaunchApp call the device without checking it.
        /// </summary>
        private bool connected;

        public bool Connected
        {
            get { return connected; }
        }

        /// <summary>
        /// No connection is made here; Connect must be called before any device operation.
        /// </summary>
        public MobileDeviceManagement()
        {
            
        }

        /// <summary>
        /// Waits up to timeout milliseconds for the init to complete, then reads hrRapiInit; an init
        /// that fails or times out is undone. Connected is reset at the start, so a failed call
        /// leaves the object disconnected.
        /// </summary>
        public MY_BOOLEAN Connect(int timeout)
        {
            connected = false;
            
            try
            {
                RAPIINIT rapiInit = new RAPIINIT();
                rapiInit.cbsize = Marshal.SizeOf(rapiInit);
                CeRapiInitEx(ref rapiInit);
                // A signaled event with a nonzero hrRapiInit still counts as no connection; with
                // Program's timeout of 5000 the wait lasts at most five seconds.
                if (WaitForSingleObject(rapiInit.heRapiInit, timeout) == WAIT_OBJECT_0 && rapiInit.hrRapiInit == 0)
                {
                    connected = true;
                }
                else
                {
                    CeRapiUninit();
                    connected = false;
                }
                
            }
            catch (Exception ex)
            {
                // Reached when the RAPI calls themselves throw, for example a DllNotFoundException
                // when rapi.dll cannot be loaded; connected stays false.
                lastError = ex.ToString();
                return MY_BOOLEAN.ERROR;
            }
            
            if (connected)
                return MY_BOOLEAN.YES;
            
            return MY_BOOLEAN.NO;
            
        }

        public bool SendFile(string file, string targetPath, bool overwrite)
        {
            // Keeps the source file's name inside the target folder: source C:\data\a.txt and
            // target \Temp give \Temp\a.txt on the device.
            return SendFileAndRename(file, Path.Combine(targetPath, Path.GetFileName(file)), overwrite);
        }
        public bool SendFileAndRename(string sourceFile, string targetFile, bool overwrite)
        {
            // Starts as -1 so the catch block can tell whether a device handle was opened and
            // needs closing.
            int hFile = (int)INVALID_HANDLE_VALUE;

            try
            {
                if (!connected)
                {
                    lastError = "Not connected.";
                    return false;
                }

                // The local check comes first, so nothing on the device is touched when the source
                // is missing.
                if (!File.Exists(sourceFile))
                {
                    lastError = "Source file doesn't exist.";
                    return false;
                }

                // An existing device target is deleted first when overwrite is true and otherwise
                // refuses the copy; an error from the check stops the copy with FileExists'
                // message appended.
                MY_BOOLEAN status = FileExists(targetFile);
                switch (status)
                {
                    case MY_BOOLEAN.YES:
                        if (!overwrite)
                        {
                            lastError = "File already exists.";
                            return false;
                        }
                        else
                        {
                            if (!DeleteFile(targetFile))
                            {
                                lastError = "Error deleting file.\n\r" + lastError;
                                return false;
                            }
                            break;
                        }
                    case MY_BOOLEAN.NO:
                        break;
                    case MY_BOOLEAN.ERROR:
                        lastError = "Error checking file existance.\n\r" + lastError;
                        return false;
                }

                // OPEN_ALWAYS creates the file here because any earlier copy was just deleted;
                // share mode 0 keeps other openers out during the copy.
                hFile = CeCreateFile(targetFile, (uint)(ACCESS.GENERIC_READ | ACCESS.GENERIC_WRITE)
                  , 0, 0, (int)CREATION_DISPOSITION.OPEN_ALWAYS, FILE_ATTRIBUTE.NORMAL, 0);

                if (hFile == INVALID_HANDLE_VALUE)
                {
                    lastError = "Error creating file.\r\n" + GetLastError(false);
                    return false;
                }

                // FileShare.ReadWrite lets the source be read even while another process has it
                // open for writing.
                using (BinaryReader reader = new BinaryReader(System.IO.File.Open(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                {
                    Int32 numberOfbytesToRead = 0;
                    Int32 numberOfbytesRead = 0;
                    byte[] buffer = new byte[BUFFER_SIZE];

                    // Loops until the stream position reaches its length; Read may return fewer
                    // than BUFFER_SIZE bytes, and only that count is sent.
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {

                        numberOfbytesToRead = reader.Read(buffer, 0, buffer.Length);

                        // Each chunk must be written in full; a failed or short write closes the
                        // device handle and ends the copy with false.
                        if (CeWriteFile(hFile, buffer, numberOfbytesToRead, out numberOfbytesRead, 0) == 0)
                        {
                            lastError = "Error writing to file.\r\n" + GetLastError(false);
                            CeCloseHandle(hFile);
                            return false;
                        }
                        if (numberOfbytesRead != numberOfbytesToRead)
                        {
                            lastError = "Error writing to file. Number of written bytes doesn't match.";
                            CeCloseHandle(hFile);
                            return false;
                        }
                    }
                }

                // The handle is closed on this path as on the error paths; a close failure is
                // reported as a failed copy even though all bytes were written.
                if (!CeCloseHandle(hFile))
                {
                    lastError = "Error closing file.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (hFile != INVALID_HANDLE_VALUE)
                    CeCloseHandle(hFile);

                lastError = ex.ToString();
                return false;
            }
            return true;
        }

        public bool GetFile(string file, string targetPath)
        {
            // Mirrors SendFile: device source \Windows\log.txt and local folder C:\out give
            // C:\out\log.txt.
            return GetFileAndRename(file, Path.Combine(targetPath, Path.GetFileName(file)));
        }
        public bool GetFileAndRename(string sourceFile, string targetFile)
        {
            int hFile = (int)INVALID_HANDLE_VALUE;
            try
            {
                if (!connected)
                {
                    lastError = "Not connected.";
                    return false;
                }


                // Path.GetDirectoryName returns an empty string for a bare name such as log.txt,
                // and Directory.Exists of that is false, so the target must include a folder.
                if (!Directory.Exists(Path.GetDirectoryName(targetFile)))
                {
                    lastError = "Target Folder doesn't exist.";
                    return false;
                }

                // An existing local file is not overwritten; FileMode.CreateNew below applies the
                // same rule when the file is opened.
                if (File.Exists(targetFile))
                {
                    lastError = "File already exists.";
                    return false;
                }

                // The device source must exist; NO and ERROR both stop before any local file is
                // created.
                MY_BOOLEAN status = FileExists(sourceFile);
                switch (status)
                {
                    case MY_BOOLEAN.YES:
                        break;
                    case MY_BOOLEAN.NO:
                        lastError = "File doesn't exists.";
                        return false;
                    case MY_BOOLEAN.ERROR:
                        lastError = "Error checking file existance.\n\r" + lastError;
                        return false;
                }

                hFile = CeCreateFile(sourceFile, (uint)ACCESS.GENERIC_READ, 0, 0,
                  (int)CREATION_DISPOSITION.OPEN_EXISTING, FILE_ATTRIBUTE.NORMAL, 0);

                if (hFile == INVALID_HANDLE_VALUE)
                {
                    lastError = "Error opening file.\r\n" + GetLastError(false);
                    return false;
                }

                // The local file is created only after the device file opened, so earlier failures
                // leave no local file.
                using (BinaryWriter writer = new BinaryWriter(System.IO.File.Open(targetFile, System.IO.FileMode.CreateNew)))
                {
                    Int32 numberOfbytesRead = 0;
                    byte[] buffer = new byte[BUFFER_SIZE];
                    int status2;
                    do
                    {
                        // Asks for up to BUFFER_SIZE bytes on each pass and writes exactly the
                        // count returned.
                        status2 = CeReadFile(hFile, buffer, buffer.Length, out numberOfbytesRead, 0);
                        if (status2 == 0)
                        {
                            // The writer is closed before File.Delete because the open stream
                            // would keep the partial file locked.
                            writer.Close();
                            File.Delete(targetFile);
                            lastError = "Error reading from file.\r\n" + GetLastError(false);
                            CeCloseHandle(hFile);
                            return false;
                        }
                        // Zero bytes with a nonzero status is end of file, the normal way out of
                        // the loop.
                        if (numberOfbytesRead == 0)
                            break;

                        writer.Write(buffer, 0, numberOfbytesRead);
                    } while (status2 != 0);
                }
                if (!CeCloseHandle(hFile))
                {
                    // The local copy is removed when the device handle fails to close, so a false
                    // result leaves no target file from this path.
                    File.Delete(targetFile);
                    lastError = "Error closing file.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Also runs when the exception came before the target was created; File.Delete
                // does not throw for a missing file. hFile is still -1 if CeCreateFile was not
                // reached.
                if (hFile != INVALID_HANDLE_VALUE)
                    CeCloseHandle(hFile);
                File.Delete(targetFile);
                lastError = ex.ToString();
                return false;
            }

            return true;
        }

        public bool DeleteFile(string file)
        {
            try
            {
                // No connected check is made here; CeDeleteFile returns zero on failure and the
                // device error text becomes lastError.
                if (CeDeleteFile(file) == 0)
                {
                    lastError = GetLastError(false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                lastError = ex.ToString();
                return false;
            }
            return true;
        }

        public bool MakeDir(string directory)
        {
            try
            {
                if (!connected)
                {
                    lastError = "Not connected.";
                    return false;
                }

                string currDir = "";
                // Builds each prefix of the path with a leading backslash and creates the missing
                // ones in order: Temp\a\b and \Temp\a\b both give \Temp, \Temp\a, \Temp\a\b. Empty
                // segments are dropped, and a path with no segments returns true without touching
                // the device.
                foreach (string newDir in directory.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    currDir = currDir + "\\" + newDir;
                    CE_FIND_DATA ceFindData = new CE_FIND_DATA();

                    Int32 hFind = CeFindFirstFile(currDir, ref ceFindData);
                    if (hFind == INVALID_HANDLE_VALUE)
                    {
                        // Only a RAPI-level error counts as failure here; a plain not-found leaves
                        // an empty string and the folder is created.
                        lastError = GetLastError(true);
                        if (lastError != "")
                        {
                            lastError = "Error checking folder existance.\n\r" + lastError;
                            return false;
                        }
                        if (!CeCreateDirectory(currDir, IntPtr.Zero))
                        {
                            lastError = GetLastError(false);
                            return false;
                        }
                    }
                    else
                        CeFindClose(hFind);
                    

                }
            }
            catch (Exception ex)
            {
                lastError = ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// A match closes the search handle and gives YES; no match gives NO unless CeRapiGetError
        /// reports a RAPI failure, which gives ERROR. A name with wildcards gives YES when any
        /// entry matches, and the NO path leaves lastError empty.
        /// </summary>
        public MY_BOOLEAN FileExists(string file)
        {
            try
            {
                CE_FIND_DATA ceFindData = new CE_FIND_DATA();

                Int32 hFind = CeFindFirstFile(file, ref ceFindData);
                if (hFind != INVALID_HANDLE_VALUE)
                {
                    CeFindClose(hFind);
                    return MY_BOOLEAN.YES;
                }
                else
                {
                    lastError = GetLastError(true);
                    if (lastError != "")
                    {
                        return MY_BOOLEAN.ERROR;
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = ex.ToString();
                return MY_BOOLEAN.ERROR;
            }

            return MY_BOOLEAN.NO;
        }

        /// <summary>
        /// Combines three sources: the platform name from the desktop's own registry, not the
        /// device, the processor from CeGetSystemInfo and the version from CeGetVersionEx.
        /// </summary>
        public MobileDeviceInfo GetDeviceInfo()
        {
            try
            {
                if (!connected)
                {
                    lastError = "Not connected.";
                    return null;
                }

                // Registry.GetValue returns the default "" when the value is missing but null when
                // the key itself is absent; ToString on null throws, and the catch turns that into
                // a null result.
                string platform = Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows CE Services", "DeviceType", "").ToString();

                SYSTEM_INFO systemInfo = new SYSTEM_INFO();
                // CeGetSystemInfo returns nothing to check, so its fields are used as filled.
                CeGetSystemInfo(ref systemInfo);


                CEOSVERSIONINFO versionInfo = new CEOSVERSIONINFO();
                versionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(versionInfo);
                if (CeGetVersionEx(ref versionInfo) == 0)
                {
                    lastError = GetLastError(false);
                    return null;
                }

                // Only the major version is kept: an OS reported as 5.2 gives Version 5.
                return new MobileDeviceInfo(platform, (int)versionInfo.dwMajorVersion, systemInfo.processorArchitecture);

            }
            catch (Exception ex)
            {
                lastError = ex.ToString();
                return null;
            }
        }

        public bool LaunchApp(string executableFullPath, string[] args)
        {
            try
            {

                PROCESS_INFORMATION pi = new PROCESS_INFORMATION();

                // Arguments are joined with single spaces and not quoted: { "a", "b c" } becomes
                // the command line a b c. A null args array throws in string.Join and is reported
                // through the catch, and no connected check is made.
                if (CeCreateProcess(executableFullPath, string.Join(" ", args),
                  IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref pi) == 0)
                {
                    lastError = GetLastError(false);
                    return false;
                }
                // The program runs on; only this side's handles to it are closed. They are 32-bit
                // device handles, so the cast keeps the low half.
                CeCloseHandle((Int32)pi.hProcess.ToInt64());
                CeCloseHandle((Int32)pi.hThread.ToInt64());

            }
            catch(Exception ex)
            {
                lastError = ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uninit runs only after a successful Connect, since a failed Connect has already undone
        /// its own init; a second call does nothing.
        /// </summary>
        public void Disconnect()
        {
            if (connected)
                CeRapiUninit();
            connected = false;
        }

        /// <summary>
        /// Prefers the RAPI-level error; when that is 0, justRAPI returns an empty string so
        /// callers can tell not-found from failure, otherwise the device's own last error is
        /// formatted.
        /// </summary>
        private string GetLastError(bool justRAPI)
        {
            try
            {
                int lerror = CeRapiGetError();
                if (lerror == 0)
                {
                    if (justRAPI)
                        return "";
                    else
                        lerror = CeGetLastError();
                }

                return ErrorCodeToString(lerror);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Looks the code up in the desktop system message table; a code with no message yields an
        /// empty string, and an exception's text is returned in place of a message.
        /// </summary>
        private string ErrorCodeToString(int errorCode)
        {
            try
            {
                IntPtr lpMsgBuf = IntPtr.Zero;

                uint dwChars = FormatMessage(
                    (uint)(FORMAT_MESSAGE.ALLOCATE_BUFFER | FORMAT_MESSAGE.FROM_SYSTEM | FORMAT_MESSAGE.IGNORE_INSERTS),
                    IntPtr.Zero,
                    (uint)errorCode,
                    0, // Default language
                    ref lpMsgBuf,
                    0,
                    null);

                // Return the error
                if (0 == dwChars)
                {
                    // Return empty string
                    return "";
                }

                // The buffer was allocated by FormatMessage because of ALLOCATE_BUFFER, so it is
                // copied into a managed string before LocalFree releases it.
                string sRet = Marshal.PtrToStringAnsi(lpMsgBuf);

                // Free the buffer.
                lpMsgBuf = LocalFree(lpMsgBuf);

                return sRet;
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Holds the last failure message; not every method clears it on success, so read it only
        /// after a call reports failure.
        /// </summary>
        public string LastError
        {
            get { return lastError; }
        }

        

    }
}

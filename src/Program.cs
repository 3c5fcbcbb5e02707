/*
 * Runs one device operation per process, chosen by a number in the first argument, and prints the
 * outcome as a result code line followed by a message. Each operation creates its own
 * MobileDeviceManagement, connects with a five-second wait, makes a single call, disconnects and
 * ends through Exit. Result codes are -1 for an error, 0 for success or no, and 1 for yes, so a
 * caller parses the printed first line rather than the process exit status.
 */
using System;
using System.Linq;

namespace MobileDeviceManager
{
    class Program
    {
        /// <summary>
        /// Values of the first argument; GET_FILE and PUT_FILE take a source and a target path,
        /// FILE_EXISTS and MAKE_DIR one path, RUN_APP an executable and one argument string.
        /// </summary>
        enum OPERATIONS
        {
            CONNECT = 1,
            GET_DEVICE_INFO = 2,
            FILE_EXISTS = 3,
            GET_FILE = 4,
            RUN_APP = 5,
            MAKE_DIR = 6,
            PUT_FILE =7
        }
        /// <summary>
        /// OK and NO share the value 0, so success and a negative answer print the same code; the
        /// caller tells them apart by the operation it asked for.
        /// </summary>
        enum EXIT_CODES
        {
            ERROR = (int)MobileDeviceManagement.MY_BOOLEAN.ERROR,
            OK = (int)MobileDeviceManagement.MY_BOOLEAN.NO,
            YES = (int)MobileDeviceManagement.MY_BOOLEAN.YES,
            NO = (int)MobileDeviceManagement.MY_BOOLEAN.NO
        }

        /// <summary>
        /// Milliseconds each operation waits for the RAPI init to complete before it reports
        /// "not connected".
        /// </summary>
        const int CONNECT_TIMEOUT = 5000;

        static OPERATIONS operation;
        static void Main(string[] args)
        {
            try
            {
                // Exit ends the process, so args[0] is not read when no arguments were passed.
                if (args.Count() < 1)
                {
                    Exit(EXIT_CODES.ERROR, "Invalid number of parameters.");
                }

                // A non-number throws and is reported through the catch as -1; a number outside 1
                // to 7 matches no case, so nothing is printed and the process ends normally.
                operation = (OPERATIONS)int.Parse(args[0]);
                switch (operation)
                {
                    case OPERATIONS.CONNECT:
                        Connect();
                        break;
                    case OPERATIONS.GET_DEVICE_INFO:
                        GetDeviceInfo();
                        break;
                    case OPERATIONS.FILE_EXISTS:
                        // A missing path argument throws IndexOutOfRangeException, which the catch
                        // reports as -1 with its text.
                        FileExists(args[1]);
                        break;
                    case OPERATIONS.GET_FILE:
                        GetFile(args[1], args[2]);
                        break;
                    case OPERATIONS.RUN_APP:
                        RunApp(args[1], args[2]);
                        break;
                    case OPERATIONS.MAKE_DIR:
                        MakeDir(args[1]);
                        break;
                    case OPERATIONS.PUT_FILE:
                        SendFile(args[1], args[2]);
                        break;
                }
            }
            catch(Exception ex)
            {
                Exit(EXIT_CODES.ERROR, ex.ToString());
            }
        }

        /// <summary>
        /// Only tests the link: prints 1 when a device answered within the timeout and 0 when not.
        /// Disconnect comes before Exit because Exit ends the process at once.
        /// </summary>
        static void Connect()
        {
            MobileDeviceManagement MDm = new MobileDeviceManagement();
            switch (MDm.Connect(CONNECT_TIMEOUT))
            {
                case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                    Exit(EXIT_CODES.ERROR, MDm.LastError);
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.NO:
                    MDm.Disconnect();
                    Exit(EXIT_CODES.OK, "");
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.YES:
                    MDm.Disconnect();
                    Exit(EXIT_CODES.YES, "");
                    break;
            }
            Exit(EXIT_CODES.OK, "");
        }

        static void GetDeviceInfo()
        {
            EXIT_CODES exitCode = EXIT_CODES.ERROR;
            string message = "";
            MobileDeviceManagement MDm = new MobileDeviceManagement();
            MobileDeviceManagement.MY_BOOLEAN connected = MDm.Connect(CONNECT_TIMEOUT);
            switch (connected)
            {
                // An exception during Connect exits at once with its text; the other cases reach
                // Disconnect and a single Exit below.
                case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                    Exit(EXIT_CODES.ERROR, MDm.LastError);
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.NO:
                    message = "Not connected";
                    exitCode = EXIT_CODES.ERROR;
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.YES:
                    MobileDeviceInfo MDInfo;

                    MDInfo = MDm.GetDeviceInfo();
                    if (MDInfo == null)
                    {
                        message = MDm.LastError;
                        exitCode = EXIT_CODES.ERROR;
                    }
                    else
                    {
                        // Three lines follow the code: platform name, major version and processor
                        // number, for example 0, the name, then 5 and 5 for major version 5 on an
                        // ARM device.
                        message = MDInfo.Platform + "\r\n" + MDInfo.Version.ToString() + "\r\n" + MDInfo.ProcessorTypeInt.ToString();
                        exitCode = EXIT_CODES.OK;
                    }

                    break;
            }

            MDm.Disconnect();
            Exit(exitCode, message);
        }

        static void FileExists(string file)
        {
            EXIT_CODES exitCode = EXIT_CODES.ERROR;
            string message = "";

            MobileDeviceManagement MDm = new MobileDeviceManagement();
            MobileDeviceManagement.MY_BOOLEAN connected = MDm.Connect(CONNECT_TIMEOUT);

            switch (connected)
            {
                case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                    Exit(EXIT_CODES.ERROR, MDm.LastError);
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.NO:
                    message = "Not connected";
                    exitCode = EXIT_CODES.ERROR;
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.YES:
                    // Maps the answers to 1 when the file exists, 0 when it does not, and -1 with
                    // the error text.
                    switch(MDm.FileExists(file))
                    {
                        case MobileDeviceManagement.MY_BOOLEAN.YES:
                            exitCode = EXIT_CODES.YES;
                            break;
                        case MobileDeviceManagement.MY_BOOLEAN.NO:
                            exitCode = EXIT_CODES.OK;
                            break;
                        case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                            message = MDm.LastError;
                            exitCode = EXIT_CODES.ERROR;
                            break;
                    }
                    break;
            }

            MDm.Disconnect();
            Exit(exitCode, message);
        }
        static void GetFile(string sourceFile, string targetFile)
        {
            EXIT_CODES exitCode = EXIT_CODES.ERROR;
            string message = "";

            MobileDeviceManagement MDm = new MobileDeviceManagement();
            MobileDeviceManagement.MY_BOOLEAN connected = MDm.Connect(CONNECT_TIMEOUT);

            switch (connected)
            {
                case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                    Exit(EXIT_CODES.ERROR, MDm.LastError);
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.NO:
                    message = "Not connected";
                    exitCode = EXIT_CODES.ERROR;
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.YES:
                    // The target is a full local file path, not a folder, and must not exist yet;
                    // see GetFileAndRename.
                    if (!MDm.GetFileAndRename(sourceFile, targetFile))
                    {
                        message = MDm.LastError;
                        exitCode = EXIT_CODES.ERROR;
                    }
                    else
                    {
                        exitCode = EXIT_CODES.OK;

                    }
                    break;
            }

            MDm.Disconnect();
            Exit(exitCode, message);
        }

        static void RunApp(string executable, string arg)
        {
            EXIT_CODES exitCode = EXIT_CODES.ERROR;
            string message = "";
            MobileDeviceManagement MDm = new MobileDeviceManagement();
            MobileDeviceManagement.MY_BOOLEAN connected = MDm.Connect(CONNECT_TIMEOUT);

            switch (connected)
            {
                case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                    Exit(EXIT_CODES.ERROR, MDm.LastError);
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.NO:
                    message = "Not connected";
                    exitCode = EXIT_CODES.ERROR;
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.YES:

                    // The single argument string becomes the whole command line, since LaunchApp
                    // joins a one-element array without adding anything.
                    if (!MDm.LaunchApp(executable, new string[] { arg }))
                    {
                        message = MDm.LastError;
                        exitCode = EXIT_CODES.ERROR;
                    }
                    else
                    {
                        exitCode = EXIT_CODES.OK;
                    }
                    break;
            }

            MDm.Disconnect();
            Exit(exitCode, message);
        }

        static void MakeDir(string dir)
        {
            EXIT_CODES exitCode = EXIT_CODES.ERROR;
            string message = "";
            MobileDeviceManagement MDm = new MobileDeviceManagement();
            MobileDeviceManagement.MY_BOOLEAN connected = MDm.Connect(CONNECT_TIMEOUT);

            switch (connected)
            {
                case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                    Exit(EXIT_CODES.ERROR, MDm.LastError);
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.NO:
                    message = "Not connected";
                    exitCode = EXIT_CODES.ERROR;
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.YES:

                    // The path is created level by level on the device, and levels that already
                    // exist are skipped.
                    if (!MDm.MakeDir(dir))
                    {
                        message = MDm.LastError;
                        exitCode = EXIT_CODES.ERROR;
                    }
                    else
                    {
                        exitCode = EXIT_CODES.OK;
                    }
                    break;
            }

            MDm.Disconnect();
            Exit(exitCode, message);
        }

        static void SendFile(string sourceFile, string targetFile)
        {
            EXIT_CODES exitCode = EXIT_CODES.ERROR;
            string message = "";

            MobileDeviceManagement MDm = new MobileDeviceManagement();
            MobileDeviceManagement.MY_BOOLEAN connected = MDm.Connect(CONNECT_TIMEOUT);

            switch (connected)
            {
                case MobileDeviceManagement.MY_BOOLEAN.ERROR:
                    Exit(EXIT_CODES.ERROR, MDm.LastError);
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.NO:
                    message = "Not connected";
                    exitCode = EXIT_CODES.ERROR;
                    break;
                case MobileDeviceManagement.MY_BOOLEAN.YES:
                    // Overwrite is true, so an existing device file at targetFile is deleted and
                    // replaced.
                    if (!MDm.SendFileAndRename(sourceFile, targetFile, true))
                    {
                        message = MDm.LastError;
                        exitCode = EXIT_CODES.ERROR;
                    }
                    else
                    {
                        exitCode = EXIT_CODES.OK;
                    }
                    break;
            }

            MDm.Disconnect();
            Exit(exitCode, message);
        }

        /// <summary>
        /// Writes the code and message separated by a line break, for example -1 then Not
        /// connected, and ends the process with status 0 whatever the code, so the printed code is
        /// the only result.
        /// </summary>
        static void Exit(EXIT_CODES code, string message)
        {
            Console.Write((int)code + "\r\n" + message);
            Environment.Exit(0);
        }
    }
}

/*
 * Runs the built program as a separate mono process with a command number and its arguments, and
 * compares what it prints. The first printed line is a status such as 0, 1 or -1 followed by CRLF,
 * and failures add a message with no trailing newline. RunOn fixes the child's environment:
 * RAPI_DEVICE_ROOT, RAPI_DEVICE_VERSION set to 5, and RAPI_DEVICE_PROCESSOR either set or removed,
 * so output depends only on what the test chose. NewFolder and RandomBytes are also used by
 * MobileDeviceManagementTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MobileDeviceManager.Tests
{
    /// <summary>
    /// Runs MobileDeviceManager.exe with mono as its callers do, against the stand-in device
    /// folder, and reads what it prints.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string device = NewFolder();
        readonly string pc = NewFolder();

        internal static string NewFolder()
        {
            // A random name under the temp path keeps concurrently running test classes out of
            // each other's folders, and the caller deletes the folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            // Seeding with the count makes a given size yield the same bytes on every run.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        public void Dispose()
        {
            Directory.Delete(device, true);
            Directory.Delete(pc, true);
        }

        static string RunOn(string deviceRoot, string processor, params string[] args)
        {
            // The tests reference the program's own assembly, so its location is the executable to
            // launch.
            string exe = typeof(MobileDeviceManagement).Assembly.Location;
            // Each argument is wrapped in double quotes so that a path containing spaces reaches
            // the program as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["RAPI_DEVICE_ROOT"] = deviceRoot;
            info.EnvironmentVariables["RAPI_DEVICE_VERSION"] = "5";
            // The variable is removed first so a value inherited from the runner's environment
            // cannot reach the child, and a null processor leaves it absent.
            info.EnvironmentVariables.Remove("RAPI_DEVICE_PROCESSOR");
            if (processor != null)
                info.EnvironmentVariables["RAPI_DEVICE_PROCESSOR"] = processor;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string Run(params string[] args)
        {
            return RunOn(device, null, args);
        }

        [Fact]
        public void ConnectSaysWhetherTheDeviceIsThere()
        {
            Assert.Equal("1\r\n", Run("1"));
            // A root folder that does not exist makes the connect command print 0.
            Assert.Equal("0\r\n", RunOn(Path.Combine(device, "none"), null, "1"));
        }

        [Fact]
        public void DeviceInfoPrintsTypeVersionAndProcessor()
        {
            // Mono saves registry changes lazily; Flush writes them before the program reads them.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows CE Services"))
            {
                key.SetValue("DeviceType", "PocketPC");
                key.Flush();
            }

            // With processor "5" the last line echoes it, and without the variable it is 65535;
            // DeviceType comes from the registry value written above.
            Assert.Equal("0\r\nPocketPC\r\n5\r\n5", RunOn(device, "5", "2"));
            Assert.Equal("0\r\nPocketPC\r\n5\r\n65535", Run("2"));
        }

        [Fact]
        public void FileExistsSaysYesOrNo()
        {
            File.WriteAllText(Path.Combine(device, "a.txt"), "a");

            Assert.Equal("1\r\n", Run("3", "\\a.txt"));
            Assert.Equal("0\r\n", Run("3", "\\b.txt"));
        }

        [Fact]
        public void GetFileFetchesAndKeepsAnExistingTarget()
        {
            byte[] content = RandomBytes(25000);
            File.WriteAllBytes(Path.Combine(device, "a.txt"), content);
            string target = Path.Combine(pc, "a.txt");

            Assert.Equal("0\r\n", Run("4", "\\a.txt", target));
            Assert.Equal(content, File.ReadAllBytes(target));

            File.WriteAllText(target, "keep");
            // A second fetch onto an existing target fails with a message and leaves the target's
            // content untouched.
            Assert.Equal("-1\r\nFile already exists.", Run("4", "\\a.txt", target));
            Assert.Equal("keep", File.ReadAllText(target));
        }

        [Fact]
        public void RunAppStartsTheProgramWithItsArgument()
        {
            string record = Path.Combine(pc, "ran");
            string script = Path.Combine(device, "run.sh");
            // The script writes to a .tmp file and then renames it, so the polled record appears
            // only once its content is complete.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > " + record + ".tmp && mv " + record + ".tmp " + record + "\n");
            Process.Start("chmod", "+x " + script).WaitForExit();

            Assert.Equal("0\r\n", Run("5", "\\run.sh", "hello"));
            // The command prints its status without waiting for the started script, so the test
            // polls for up to 100 × 100 ms, which is 10 s.
            for (int i = 0; i < 100 && !File.Exists(record); i++)
                Thread.Sleep(100);
            Assert.Equal("hello\n", File.ReadAllText(record));

            Assert.Equal("-1\r\nThe system cannot find the file specified.", Run("5", "\\none.sh", "x"));
        }

        [Fact]
        public void MakeDirMakesMissingParents()
        {
            // A single command creates A, A\B and A\B\C.
            Assert.Equal("0\r\n", Run("6", "\\A\\B\\C"));
            Assert.True(Directory.Exists(Path.Combine(device, "A", "B", "C")));
        }

        [Fact]
        public void PutFileSendsAndOverwrites()
        {
            byte[] content = RandomBytes(25000);
            string source = Path.Combine(pc, "a.txt");
            File.WriteAllBytes(source, content);

            Assert.Equal("0\r\n", Run("7", source, "\\b.txt"));
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(device, "b.txt")));

            File.WriteAllText(source, "short");
            // Sending a shorter source over the 25000-byte file must leave exactly "short", with
            // none of the old bytes remaining.
            Assert.Equal("0\r\n", Run("7", source, "\\b.txt"));
            Assert.Equal("short", File.ReadAllText(Path.Combine(device, "b.txt")));

            Assert.Equal("-1\r\nSource file doesn't exist.", Run("7", Path.Combine(pc, "none"), "\\b.txt"));
        }

        [Fact]
        public void BadInputIsAnError()
        {
            Assert.Equal("-1\r\nInvalid number of parameters.", Run());
            // Command 3 without its path lets an exception's text follow -1, so only the prefix is
            // checked.
            Assert.StartsWith("-1\r\nSystem.IndexOutOfRangeException", Run("3"));
            // A missing root gives this message, matched exactly as printed, without a final
            // period.
            Assert.Equal("-1\r\nNot connected", RunOn(Path.Combine(device, "none"), null, "3", "\\a.txt"));
        }
    }
}

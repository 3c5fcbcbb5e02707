/*
 * Exercises the MobileDeviceManagement class inside the test process instead of through the
 * program. xUnit builds a new instance for each test, so each test gets fresh temporary device and
 * PC folders. The constructor points RAPI_DEVICE_ROOT at the device folder, and Dispose
 * disconnects and deletes both folders. The tests assert that device paths such as "\\Temp\\a.txt"
 * resolve to files under that folder. File operations follow Connect(0), except in the test that
 * checks that unconnected calls fail and set LastError to "Not connected.".
 */
using System;
using System.IO;
using Xunit;

namespace MobileDeviceManager.Tests
{
    /// <summary>
    /// Calls the library in-process; RAPI_DEVICE_ROOT is process-wide, so these run one at a time
    /// in this one class.
    /// </summary>
    public class MobileDeviceManagementTests : IDisposable
    {
        readonly string device = ProgramTests.NewFolder();
        readonly string pc = ProgramTests.NewFolder();
        readonly MobileDeviceManagement manager = new MobileDeviceManagement();

        public MobileDeviceManagementTests()
        {
            // This is set per test before any Connect, so each test's calls resolve against its
            // own folder.
            Environment.SetEnvironmentVariable("RAPI_DEVICE_ROOT", device);
        }

        public void Dispose()
        {
            // This also runs after CallsBeforeConnectRefuse, which never connects, so Disconnect
            // has to accept an unconnected manager.
            manager.Disconnect();
            Directory.Delete(device, true);
            Directory.Delete(pc, true);
        }

        [Fact]
        public void SendFileKeepsTheNameAndRefusesToOverwrite()
        {
            string source = Path.Combine(pc, "a.txt");
            File.WriteAllText(source, "content");
            Directory.CreateDirectory(Path.Combine(device, "Temp"));
            manager.Connect(0);

            // Another program has the source open for reading.
            using (new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(manager.SendFile(source, "\\Temp", true), manager.LastError);
            Assert.Equal("content", File.ReadAllText(Path.Combine(device, "Temp", "a.txt")));

            // The target is a full file path that the previous call just created, and overwrite is
            // false, so the call must fail instead of replacing it.
            Assert.False(manager.SendFileAndRename(source, "\\Temp\\a.txt", false));
            Assert.Equal("File already exists.", manager.LastError);
        }

        [Fact]
        public void GetFileKeepsTheName()
        {
            Directory.CreateDirectory(Path.Combine(device, "Temp"));
            File.WriteAllText(Path.Combine(device, "Temp", "a.txt"), "content");
            manager.Connect(0);

            // The target here is a PC folder, not a file path, so the fetched file keeps the
            // device name a.txt.
            Assert.True(manager.GetFile("\\Temp\\a.txt", pc), manager.LastError);
            Assert.Equal("content", File.ReadAllText(Path.Combine(pc, "a.txt")));
        }

        [Fact]
        public void DeleteFileRemovesOnlyAnExistingFile()
        {
            File.WriteAllText(Path.Combine(device, "a.txt"), "content");
            manager.Connect(0);

            Assert.True(manager.DeleteFile("\\a.txt"), manager.LastError);
            Assert.False(File.Exists(Path.Combine(device, "a.txt")));
            // A second delete of the now-missing file reports false.
            Assert.False(manager.DeleteFile("\\a.txt"));
        }

        [Fact]
        public void CallsBeforeConnectRefuse()
        {
            string source = Path.Combine(pc, "a.txt");
            File.WriteAllText(source, "content");

            Assert.False(manager.SendFileAndRename(source, "\\a.txt", true));
            Assert.Equal("Not connected.", manager.LastError);
            Assert.False(manager.GetFileAndRename("\\a.txt", Path.Combine(pc, "b.txt")));
            Assert.Equal("Not connected.", manager.LastError);
            Assert.False(manager.MakeDir("\\A"));
            Assert.Equal("Not connected.", manager.LastError);
            // GetDeviceInfo signals failure with null instead of false, but it sets LastError in
            // the same way.
            Assert.Null(manager.GetDeviceInfo());
            Assert.Equal("Not connected.", manager.LastError);
        }
    }
}

/*
 * Runs the file manager module's actions through the page and matches each callback's text: local
 * text and binary files, pictograms, firmware files in the www folder beside the running exe, file
 * handler registration, right-to-left layout, the sandbox query, and the update check and install.
 * UpdateSite, shared by the class's tests, picks a free loopback port, has make_site.py build a
 * site folder, serves it with Python's http.server and removes both on Dispose. Tests that change
 * process-wide state (userFile, settings, PATH) put it back in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CordovaApp.Windows;
using Xunit;

namespace CordovaApp.Tests
{
    /// <summary>File manager jobs without a dialog, through the page; the update against stubs/UpdateServer.</summary>
    public class FileManagerTests : IClassFixture<FileManagerTests.UpdateSite>
    {
        public class UpdateSite : IDisposable
        {
            /// <summary>
            /// Four levels up from the test output folder to the repository's stubs/UpdateServer
            /// folder.
            /// </summary>
            public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/UpdateServer"));
            public readonly string Base;
            private readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            private readonly Process _Server;

            public UpdateSite()
            {
                int Port = FreePort();
                Base = "http://127.0.0.1:" + Port + "/";
                // The site folder must be complete before the server starts serving it.
                Python(Stubs + "/make_site.py " + Port + " " + _Dir).WaitForExit();
                _Server = Python("-m http.server --bind 127.0.0.1 " + Port + " --directory " + _Dir);
                // Polls up to 50 times, 100 ms apart, until a TCP connect to the port succeeds; if
                // none does, construction still finishes.
                for (int i = 0; i < 50; i++, Thread.Sleep(100))
                {
                    try { new TcpClient("127.0.0.1", Port).Close(); break; } catch (SocketException) { }
                }
            }

            private static Process Python(string Args)
            {
                return Process.Start(new ProcessStartInfo("python3", Args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            }

            public void Dispose()
            {
                // The server is stopped before its folder is deleted.
                _Server.Kill();
                Directory.Delete(_Dir, true);
            }
        }

        private readonly UpdateSite _Site;

        public FileManagerTests(UpdateSite Site)
        {
            _Site = Site;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and released at once.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return Port;
        }

        private static string Run(string Action, string Args)
        {
            return TestPage.WaitFor(TestPage.Exec("MiroriaFileManager", Action, Args));
        }

        [Fact]
        public void LocalFilesAreSavedOpenedListedFoundAndDeleted()
        {
            // Name keeps its quotes so it drops straight into the JSON arguments; Arg is a
            // one-element array of it.
            string Name = "\"" + Guid.NewGuid() + ".txt\"", Arg = "[" + Name + "]";
            Assert.EndsWith("[true],true);", Run("saveLocalFile", "[\"one\\ntwo\"," + Name + "]"));
            // Text saved as "one\ntwo" opens with a trailing newline added.
            Assert.EndsWith("[{\"filename\":" + Name + ",\"contents\":\"one\\ntwo\\n\"}],true);", Run("openLocalFile", Arg));
            Assert.Contains("{\"name\":" + Name + "}", Run("getLocalFileList", "[]"));
            Assert.EndsWith("[true],false);", Run("localFileExists", Arg));
            Assert.EndsWith("[true],true);", Run("deleteLocalFile", Arg));
            Assert.EndsWith("[false],false);", Run("localFileExists", Arg));
            // Saved again so deleteAllLocalFiles has a file to remove before the list is checked
            // empty.
            Run("saveLocalFile", "[\"x\"," + Name + "]");
            Assert.EndsWith("[true],true);", Run("deleteAllLocalFiles", "[]"));
            Assert.EndsWith("[[]],true);", Run("getLocalFileList", "[]"));
        }

        [Fact]
        public void BinaryFileWithALocalNameIsSavedAndOpened()
        {
            string Name = Guid.NewGuid() + ".bin";
            // The base64 data holds the bytes 1, 2, 3, 255 that openBinaryFile must return.
            Assert.EndsWith("[true],false);", Run("saveBinaryFile", "[\"" + Name + "\",[\"bin\"],\"AQID/w==\"]"));
            Assert.Equal(new byte[] { 1, 2, 3, 255 }, TestPage.Bytes(Run("openBinaryFile", "[\"" + Name + "\",[\"bin\"]]")));
            Assert.Contains("callbackError", Run("openBinaryFile", "[\"missing" + Name + "\",[\"bin\"]]"));
        }

        [Fact]
        public void PictogramsAreStoredAndLoadedOneOrAll()
        {
            string Name = Guid.NewGuid() + ".png";
            // The image is passed as a data URL; loadAllPictograms maps each name to its byte
            // array.
            Assert.EndsWith("[true],false);", Run("storePictogram", "[\"" + Name + "\",\"data:image/png;base64,AAEC/w==\"]"));
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, TestPage.Bytes(Run("loadPictogram", "[\"" + Name + "\"]")));
            Assert.Contains("{\"" + Name + "\":[0,1,2,255]}", Run("loadAllPictograms", "[]"));
        }

        [Fact]
        public void FirmwareFilesAreReadFromTheWwwFolderBesideTheExe()
        {
            // Under dotnet test the exe is the test host
            string Www = (string)TestPage.Form.Invoke((Func<string>)(() => Path.Combine(Application.StartupPath, "www")));
            // Made records whether this test creates www, so finally removes the folder only then.
            bool Made = !Directory.Exists(Www);
            string Name = Guid.NewGuid() + ".hex", Fw = Path.Combine(Www, Name);
            Directory.CreateDirectory(Www);
            File.WriteAllText(Fw, ":00\n:FF\n");
            try
            {
                // With false the file comes back as text; with true as bytes equal to the file's
                // raw content.
                Assert.EndsWith("[\":00\\n:FF\\n\"],true);", Run("openFirmwareFile", "[\"" + Name + "\",false]"));
                Assert.Equal(File.ReadAllBytes(Fw), TestPage.Bytes(Run("openFirmwareFile", "[\"" + Name + "\",true]")));
                Assert.Contains("callbackError", Run("openFirmwareFile", "[\"missing" + Name + "\",true]"));
            }
            finally
            {
                File.Delete(Fw);
                if (Made)
                {
                    Directory.Delete(Www);
                }
            }
        }

        [Fact]
        public void RegisterFileHandlerOpensTheStartFileAndUnregisterReleasesIt()
        {
            string Started = Path.GetTempFileName();
            File.WriteAllText(Started, "started with");
            // With userFile set, registering a handler opens that file at once; finally resets it
            // so later tests start with none.
            CordovaWebView.userFile = Started;
            try
            {
                string Id = TestPage.Exec("MiroriaFileManager", "registerFileHandler", "[\"open\"]");
                Assert.EndsWith("[{\"filename\":\"" + Path.GetFileName(Started) + "\",\"contents\":\"started with\\n\"}],true);", TestPage.WaitFor(Id));
                Assert.EndsWith("[],false);", Run("unregisterFileHandler", "[\"open\"]"));
                // After unregistering, the pending register callback receives an empty final
                // answer.
                TestPage.WaitFor(Id, "[],false);");
            }
            finally
            {
                CordovaWebView.userFile = null;
                File.Delete(Started);
            }
        }

        [Fact]
        public void SetRightToLeftTurnsTheMainWindow()
        {
            Assert.EndsWith("[true],false);", Run("setRightToLeft", "[true]"));
            // The window's layout properties are read directly once the callback has answered.
            Assert.True(TestPage.Form.RightToLeftLayout && TestPage.Form.RightToLeft == RightToLeft.Yes);
            Assert.EndsWith("[true],false);", Run("setRightToLeft", "[false]"));
            Assert.True(TestPage.Form.RightToLeft == RightToLeft.No && !TestPage.Form.RightToLeftLayout);
        }

        [Fact]
        public void PlatformIsNotSandboxed()
        {
            // An error callback is the answer expected here for an unsandboxed platform.
            Assert.Contains("callbackError", Run("isPlatformSandboxed", "[]"));
        }

        [Theory]
        [InlineData("2.0.0.0", "true")]
        [InlineData("9.0.0.0", "false")]
        public void CheckForUpdateComparesTheManifestVersionWithThisOne(string ThisVersion, string Available)
        {
            TestPage.SetSetting("RedirectUrl", _Site.Base + "es2classic.txt");
            Assert.EndsWith("[{\"updateAvailable\":\"" + Available + "\",\"updateVersion\":\"2.1.0.7\",\"updateURL\":\"" + _Site.Base + "es2update.zip\"}],false);",
                Run("checkForUpdate", "[\"" + ThisVersion + "\",false]"));
        }

        [Fact]
        public void CheckForUpdateFailsWhenTheServerIsStopped()
        {
            // A free port has no server behind it, so fetching the manifest fails.
            TestPage.SetSetting("RedirectUrl", "http://127.0.0.1:" + FreePort() + "/es2classic.txt");
            Assert.Contains("callbackError", Run("checkForUpdate", "[\"2.0.0.0\",false]"));
        }

        [Fact]
        public void PerformUpdateReportsProgressExtractsTheZipAndStartsTheInstaller()
        {
            // One second earlier so a file written during this run passes the time check despite
            // coarse file times.
            DateTime Start = DateTime.Now.AddSeconds(-1);
            string Path0 = Environment.GetEnvironmentVariable("PATH");
            // Mono seeks "ES2Installer" on PATH, not in the working directory
            Environment.SetEnvironmentVariable("PATH", UpdateSite.Stubs + "/path:" + Path0);
            // ":" is the Unix PATH separator; stubs/UpdateServer/path is searched first.
            try
            {
                string Id = TestPage.Exec("MiroriaFileManager", "performUpdate", "[\"" + _Site.Base + "es2update.zip\"]");
                TestPage.WaitFor(Id, "[{\"updatePercent\":\"100\"}],true);");
                string Ran = null;
                // The installer runs as a separate process after the last callback, so its .ran
                // file is polled for up to 100 × 100 ms in temp folders ending in Es2Update, newer
                // than Start.
                for (int i = 0; i < 100 && Ran == null; i++, Thread.Sleep(100))
                {
                    Ran = Directory.GetDirectories(Path.GetTempPath(), "*Es2Update").Select(d => Path.Combine(d, "ES2Installer.ran"))
                        .FirstOrDefault(f => File.Exists(f) && File.GetLastWriteTime(f) >= Start);
                }
                Assert.NotNull(Ran);
                string Msi = Path.Combine(Path.GetDirectoryName(Ran), "EasySense2.msi");
                Assert.True(File.Exists(Msi));
                // The installer's first argument, joined with " | ", is the extracted package
                // path.
                Assert.Contains(Msi + " | ", File.ReadAllText(Ran));
                Assert.Equal(0, TestPage.Count(Id, "callbackError"));
                Directory.Delete(Path.GetDirectoryName(Ran), true);
            }
            finally
            {
                // PATH is restored even when the update fails.
                Environment.SetEnvironmentVariable("PATH", Path0);
            }
        }
    }
}

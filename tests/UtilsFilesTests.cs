/*
 * Integration tests that drive UtilsFiles and the setup window against real files, processes,
 * ports and a database. xUnit creates a new instance for each test, so the constructor runs before
 * each one. It moves the current directory to the build output, so that relative paths such as
 * "server/config/info.config" and "log-witnav.txt" resolve there. It then ensures the config
 * folder and the info file exist. The tests share these files and the saved user settings, so each
 * test first sets the state it checks, for example its own port or settings.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using witnav_setup;
using Xunit;

namespace tests
{
    /// <summary>
    /// The jobs through UtilsFiles, run from the build output, which holds the tool's folder. They
    /// need MariaDB with the database witnav_test and the user witnav (password witnav) on localhost.
    /// </summary>
    public class UtilsFilesTests
    {
        public UtilsFilesTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            UtilsFiles.createConfigDir();
            UtilsFiles.createInfoFile();
        }

        private static int freePort()
        {
            // Port 0 lets the system pick an unused loopback port. The listener is stopped right
            // after the port is read, so the port can be handed to the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool waitFor(Func<bool> condition)
        {
            // Polls up to 100 times with 100 ms pauses, about ten seconds in all. The final check
            // decides the result, so a condition that turns true on the last try still passes.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private static bool loggedNoStart()
        {
            // Looks for the text that onProcessNoStart writes to the log.
            return File.Exists("log-witnav.txt") && File.ReadAllText("log-witnav.txt").Contains("could not start");
        }

        private static string saveSettings(string password)
        {
            SQLConfig config = new SQLConfig { server = "localhost", database = "witnav_test", user = "witnav", password = password };
            Assert.True(UtilsFiles.writeInfoFile(JsonConvert.SerializeObject(config)));
            // Returns the answer of the connection test for the stored settings, which is "false"
            // when the login fails.
            return UtilsFiles.testConnectionSQL();
        }

        [Fact]
        public void windowPreparesTheFilesAndShowsEmptyFieldsOnAFirstRun()
        {
            // Both files are deleted so that the window's Load handler must create them again.
            // Show raises Load.
            File.Delete("server/config/info.config");
            File.Delete("log-witnav.txt");
            using (formSetup form = new formSetup())
            {
                form.Show();
                Assert.True(File.Exists("server/config/info.config"));
                Assert.True(File.Exists("log-witnav.txt"));
                Assert.Equal("", form.Controls["txtServer"].Text);
                Assert.Equal(UtilsFiles.getPort().Trim(), form.Controls["txtPort"].Text);
            }
        }

        [Fact]
        public void settingsAreSavedAndReadBack()
        {
            // An empty info file must read as having no settings.
            File.WriteAllText("server/config/info.config", "");
            Assert.False(UtilsFiles.readInfoFile());
            // The password mixes a non-ASCII letter, a double quote and a space, to check that the
            // JSON round trip through the info file keeps it exactly.
            saveSettings("pä\"ss word");
            Assert.True(UtilsFiles.readInfoFile());
            SQLConfig config = new SQLConfig(UtilsFiles.showInfoFile());
            Assert.Equal("witnav_test", config.database);
            Assert.Equal("pä\"ss word", config.password);
            // Node's error for a missing script is not Base64, so there are no settings to show.
            File.Move("server/config/witnav-setup-exe.js", "witnav-setup-exe.js.moved");
            try
            {
                Assert.False(UtilsFiles.readInfoFile());
            }
            finally
            {
                // The script is moved back even if the assertion fails, because later tests need
                // it.
                File.Move("witnav-setup-exe.js.moved", "server/config/witnav-setup-exe.js");
            }
        }

        [Fact]
        public void testConnectionSucceedsOnlyWithTheRightPassword()
        {
            Assert.NotEqual("false", saveSettings("witnav"));
            Assert.Equal("false", saveSettings("wrong"));
        }

        [Fact]
        public void changedPortIsShownAndOnlyPortsAreTaken()
        {
            Assert.Equal("OK", UtilsFiles.changePort("4321"));
            Assert.Equal("4321", UtilsFiles.getPort().Trim());
            // A port with a letter and one above 65535 are both refused. The check after that
            // shows the earlier value 4321 is kept.
            Assert.Equal("ERROR", UtilsFiles.changePort("43a"));
            Assert.Equal("ERROR", UtilsFiles.changePort("65536"));
            Assert.Equal("4321", UtilsFiles.getPort().Trim());
        }

        [Fact]
        public void changedPasswordIsSavedAsSha256AndEmptyIsRefused()
        {
            Assert.Equal("OK", UtilsFiles.changePassword("sécret").Trim());
            // The expected value is the lowercase hex of the SHA-256 of the UTF-8 bytes.
            // BitConverter gives "AB-CD-…", which becomes "abcd…", and config.json is matched with
            // exactly one space after the colon.
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("sécret"));
            string hex = BitConverter.ToString(hash).Replace("-", "").ToLower();
            Assert.Contains("\"password\": \"" + hex + "\"", File.ReadAllText("server/config/config.json"));
            Assert.Equal("ERROR", UtilsFiles.changePassword("").Trim());
        }

        [Fact]
        public void serviceIsCreatedStartedAndStopped()
        {
            // A free port lets the service's server listen.
            UtilsFiles.changePort(freePort().ToString());
            Assert.True(UtilsFiles.saveIdService(UtilsFiles.GenerateNewCode(6)));
            // A newly saved id has no service until createService runs. Creating it a second time
            // answers "ERROR".
            Assert.False(UtilsFiles.activeService());
            Assert.Equal("OK", UtilsFiles.createService().Trim());
            Assert.True(UtilsFiles.activeService());
            Assert.Equal("ERROR", UtilsFiles.createService().Trim());
            try
            {
                Assert.Equal("OK", UtilsFiles.startService().Trim());
                Assert.True(UtilsFiles.startedService());
            }
            finally
            {
                // The service is stopped even when the start assertions fail, so no service is
                // left running for later tests.
                Assert.Equal("OK", UtilsFiles.stopService().Trim());
            }
            // The service may take a moment to stop, so the state is polled. Stopping an already
            // stopped service then answers "ERROR".
            Assert.True(waitFor(() => !UtilsFiles.startedService()));
            Assert.Equal("ERROR", UtilsFiles.stopService().Trim());
        }

        [Fact]
        public void serverRunsAnswersAndStopsQuietly()
        {
            int port = freePort();
            UtilsFiles.changePort(port.ToString());
            File.Delete("log-witnav.txt");
            // A saved id that another program has taken over is neither shown as the server nor killed.
            using (Process other = Process.Start("sleep", "30"))
            {
                // The saved process id points at the unrelated sleep process. WaitForExit
                // returning false after a second shows myProcess_Exited left it alive.
                witnav_setup.Properties.Settings.Default.idProcess = other.Id;
                Assert.False(UtilsFiles.isRunningServer());
                UtilsFiles.myProcess_Exited(null, null);
                Assert.False(other.WaitForExit(1000));
                other.Kill();
            }
            try
            {
                // The second run restarts it, and the stopped one is not reported.
                for (int run = 0; run < 2; run++)
                {
                    UtilsFiles.runNodeServer();
                    Assert.True(UtilsFiles.isRunningServer());
                    string answer = null;
                    // Polls until the server answers over HTTP. A WebException while it is not yet
                    // listening is swallowed, so polling continues.
                    waitFor(() => { try { answer = new WebClient().DownloadString("http://localhost:" + port + "/"); } catch (WebException) { } return answer != null; });
                    Assert.Contains("gateway", answer);
                }
            }
            finally
            {
                // The server is stopped even when an assertion fails.
                UtilsFiles.myProcess_Exited(null, null);
            }
            Assert.True(waitFor(() => !UtilsFiles.isRunningServer()));
            // The pause gives an Exited handler time to write to the log before checking that no
            // start failure was logged.
            Thread.Sleep(500);
            Assert.False(loggedNoStart());
        }

        [Fact]
        public void serverThatCannotListenIsReported()
        {
            // Holding a port on all addresses makes the server's attempt to listen on it fail.
            TcpListener other = new TcpListener(IPAddress.Any, 0);
            other.Start();
            try
            {
                UtilsFiles.changePort(((IPEndPoint)other.LocalEndpoint).Port.ToString());
                // The second failure comes after the first has saved an id, and is reported too.
                for (int run = 0; run < 2; run++)
                {
                    // The log is cleared on each run, so the second detection cannot be satisfied
                    // by the first run's line.
                    File.Delete("log-witnav.txt");
                    UtilsFiles.runNodeServer();
                    Assert.True(waitFor(loggedNoStart));
                    Assert.True(waitFor(() => !UtilsFiles.isRunningServer()));
                }
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public void logKeepsEachAppendedLine()
        {
            UtilsFiles.appendLogInfo("first line");
            UtilsFiles.appendLogInfo("second line");
            // Appended lines keep their order and are separated by Environment.NewLine.
            Assert.Contains("first line" + Environment.NewLine + "second line", File.ReadAllText("log-witnav.txt"));
        }

        [Fact]
        public void newCodeHasAtMostNineDigitsAndZeroForNoLength()
        {
            // Even with a length of 12, the code stays within nine digits, and a length of 0 gives
            // 0.
            Assert.InRange(UtilsFiles.GenerateNewCode(12), 0, 999999999);
            Assert.Equal(0, UtilsFiles.GenerateNewCode(0));
        }
    }
}

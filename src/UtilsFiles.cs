/*
 * Gathers the setup tool's file, process and Windows service work into static helpers. Most
 * settings tasks run node on the script under server/config with a command name, then read back
 * the combined text of stdout and stderr from runCmdCommand. JSON and passwords go to the script
 * as Base64 arguments, and the settings come back the same way. readInfoFile must run before
 * showInfoFile because the decoded settings pass between them through contentFile. The node
 * server's process id and the service id live in application settings, so a later run can find or
 * kill the server and build the service name.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace witnav_setup
{
    public static class UtilsFiles
    {
        /// <summary>
        /// Relative path, so every file below resolves against the process's current directory, not
        /// the executable's folder.
        /// </summary>
        private static string configPath = "server/config";
        private static string infoFile = "info.config";
        private static string infoPath = Path.Combine(configPath, infoFile);
        private static string jsFile = "witnav-setup-exe.js";
        private static string jsPath = Path.Combine(configPath, jsFile);
        /// <summary>
        /// Set to false once the tool has found its own server and is about to kill it, so that
        /// kill is not reported as a failed start; cannotStart sets it back after that exit.
        /// </summary>
        private static bool letMsgBox = true;
        private static string logFile = "log-witnav.txt";
        public static string contentFile = "";
        private static int idProcess;

        public static bool existsConfigDir()
        {
            return Directory.Exists(configPath);
        }
        public static bool createConfigDir()
        {
            try
            {
                if (existsConfigDir()) return true;
                Directory.CreateDirectory(configPath);
                // Checks again after creating, so false means the directory is still missing even
                // though no exception was thrown.
                if (existsConfigDir()) return true;
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        public static bool existsInfoFile()
        {
            return File.Exists(infoPath);
        }
        /// <summary>
        /// Returns true both when the file already exists and when a new empty file is made; any
        /// I/O exception gives false.
        /// </summary>
        public static bool createInfoFile()
        {
            try
            {
                if (!File.Exists(infoPath))
                {
                    using (FileStream fs = File.Create(infoPath))
                    {
                        // GetBytes does not emit the byte order mark, so the created file has zero
                        // bytes.
                        Byte[] content = new UTF8Encoding(true).GetBytes("");
                        fs.Write(content, 0, content.Length);
                        return true;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// The node script prints the settings as Base64. The decoded text is kept in contentFile
        /// for showInfoFile; a reply that is not Base64 returns false.
        /// </summary>
        public static bool readInfoFile()
        {
            if (!existsInfoFile()) return false;
            string[] args = {jsPath, "readInfoFile"};
            // The output ends with a line break added by runCmdCommand; Convert.FromBase64String
            // skips whitespace, so the decode still works.
            contentFile = runCmdCommand("node", args, true, true);
            try
            {
                contentFile = Base64Decode(contentFile);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
            // A reply that is not valid Base64 has already failed the decode above, so this only
            // catches text that decodes to ERROR.
            if (contentFile.Trim() == "ERROR") return false;
            return true;
        }

        public static bool writeInfoFile(string json)
        {
            if (!existsInfoFile()) return false;
            // Base64 keeps the JSON's quotes and spaces intact in a single argument.
            string[] args = { jsPath, "writeInfoFile", Base64Encode(json) };
            string ans = runCmdCommand("node", args, true, true);
            // Only an exact OK after trimming counts as success; ERROR and any other output both
            // give false.
            if (ans.Trim() == "OK")
            {
                return true;
            }
            else if (ans.Trim() == "ERROR"){
                return false;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the text "false" rather than a bool when the info file is missing or the script
        /// prints ERROR; otherwise it returns the script's output untrimmed.
        /// </summary>
        public static string testConnectionSQL()
        {
            if (!existsInfoFile()) return "false";
            string[] args = { jsPath, "sqlConnection"};
            string ans = runCmdCommand("node", args, true, true);
            if (ans.Trim() == "ERROR")
            {
                return "false";
            }
            else
            {
                return ans;
            }
        }
        public static dynamic showInfoFile()
        {
            // Throws if readInfoFile has not yet stored valid JSON in contentFile.
            return JObject.Parse(contentFile);
        }
        public static void createLogFile()
        {
            if (!File.Exists(logFile))
            {
                try
                {
                    File.Create(logFile).Dispose();
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Creates the log file when it is missing and swallows every error, so a logging failure
        /// never reaches the caller.
        /// </summary>
        public static void appendLogInfo(string str)
        {
            if (!File.Exists(logFile))
            {
                try
                {
                    File.Create(logFile).Dispose();
                }
                catch (Exception e)
                {

                }
            }
            if (File.Exists(logFile))
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(logFile))
                    {
                        sw.WriteLine(str);
                    }
                }
                catch (Exception e)
                {

                }
            }
        }
        public static string getPort()
        {
            string[] args = { jsPath, "getPort" };
            // Unlike changePort, the reply is returned untrimmed, trailing line break included.
            string ans = runCmdCommand("node", args, true, true);
            Console.WriteLine(ans);
            return ans;
        }
        public static string changePort(string value)
        {
            string[] args = { jsPath, "changePort", value };
            string ans = runCmdCommand("node", args, true, true);
            return ans.Trim();
        }
        public static string changePassword(string password)
        {
            string[] args = { jsPath, "changePassword", Base64Encode(password) };
            string ans = runCmdCommand("node", args, true, true);
            Console.WriteLine(ans);
            return ans;
        }
        public static string createService()
        {
            // The saved service id tells the script which service instance to act on; it is 0 if
            // settings cannot be read.
            string[] args = { jsPath, "createService", getIdService().ToString() };
            string ans = runCmdCommand("node", args, true, true);
            return ans;
        }
        public static string startService()
        {
            string[] args = { jsPath, "startService", getIdService().ToString() };
            string ans = runCmdCommand("node", args, true, true);
            Console.WriteLine(ans);
            return ans;
        }
        public static string stopService()
        {
            string[] args = { jsPath, "stopService", getIdService().ToString() };
            string ans = runCmdCommand("node", args, true, true);
            Console.WriteLine(ans);
            return ans;
        }

        public static bool activeService()
        {
            ServiceController[] scServices;
            scServices = ServiceController.GetServices();
            foreach (ServiceController scTemp in scServices)
            {
                // The display name is built from the same saved id that createService passes to
                // the script, so a lookup only matches after that id has been saved.
                if (scTemp.DisplayName == ("witNAV-gateway-server-"+getIdService().ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool startedService()
        {
            ServiceController[] scServices;
            scServices = ServiceController.GetServices();
            foreach (ServiceController scTemp in scServices)
            {
                if (scTemp.DisplayName == ("witNAV-gateway-server-" + getIdService().ToString()))
                {
                    // Refresh reloads the status, so it reflects the service now rather than when
                    // GetServices took its snapshot.
                    scTemp.Refresh();
                    if(scTemp.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    return false;
                }
            }
            return false;
        }



        /// <summary>
        /// Runs a program hidden or shown and returns everything it printed on stdout and stderr as
        /// one string, in the order the lines arrived, with a CRLF after each line when enterReturn
        /// is set.
        /// </summary>
        private static string runCmdCommand(string program, string[] args, bool noWindow, bool enterReturn)
        {
            string output = string.Empty;
            object outputLock = new object();
            Process process = new Process();

            process.StartInfo.Arguments = string.Join(" ", args.Select(quoteArgument));
            process.StartInfo.FileName = program;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = noWindow; // false - show window, true - hide window (background)

            // The two handlers fire on separate threads, so both take outputLock to avoid losing
            // appends to output.
            process.ErrorDataReceived += (sender2, eventArgs) =>
            {
                // The end-of-stream event carries null Data, which concatenates as empty, so with
                // enterReturn the output gets an extra trailing CRLF; callers Trim for that
                // reason.
                lock (outputLock) output = output + eventArgs.Data + (enterReturn? "\r\n": "");
            };

            process.OutputDataReceived += (sender2, eventArgs) =>
            {
                lock (outputLock) output = output + eventArgs.Data + (enterReturn ? "\r\n" : "");
            };

            process.EnableRaisingEvents = true;

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // With redirected async reads, the parameterless WaitForExit also waits for both
            // streams to reach end of file, so output is complete when it is returned.
            process.WaitForExit();
            process.Dispose();

            return output;
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line rules. Backslashes before a quote are
        /// doubled plus one, and trailing backslashes are doubled before the closing quote. For
        /// example, a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        private static string quoteArgument(string arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes not followed by a quote are literal, so they are written back
                // unchanged.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }


        public static void runNodeServer()
        {
            // Kills the server saved from an earlier start, whether from this run or a previous
            // one, before starting a new one.
            myProcess_Exited(null, null); // Delete a running process
            ProcessStartInfo startInfo = new ProcessStartInfo("node");
            // Resolved against the current directory, like the config paths.
            string[] args = {"server/app.js"};
            Console.WriteLine(args[0]);
            startInfo.Arguments = string.Join(" ", args);
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            Process process = Process.Start(startInfo);
            idProcess = process.Id;
            // Persisting the id lets isRunningServer and myProcess_Exited find this process after
            // the tool restarts.
            saveIdProcess(idProcess);
            // The handler is attached before EnableRaisingEvents is set, so an Exited event raised
            // once events are enabled reaches cannotStart.
            process.Exited += new EventHandler(cannotStart);
            process.EnableRaisingEvents = true;
        }

        public static void myProcess_Exited(object sender, System.EventArgs e)
        {
            try
            {
                int id = getIdProcess();
                // Zero means no id was saved. GetProcessById throws if the process is gone (Mono
                // may still find one that has exited), and that exception is caught below. An id
                // that another program has taken over since is left alone.
                if (id > 0)
                {
                    Process Proc = Process.GetProcessById(id);
                    // Checking the process name keeps a reused id from killing an unrelated
                    // program.
                    if (Proc.ProcessName != "node") return;
                    // letMsgBox is cleared only when the process is still alive, since only then
                    // will the kill raise an Exited event that cannotStart must ignore.
                    if (!Proc.HasExited) letMsgBox = false;
                    Proc.Kill();
                    Console.WriteLine("\nProcess stopped!");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        public static void cannotStart(object sender, System.EventArgs e)
        {
            if (letMsgBox)
            {
                formSetup.onProcessNoStart();
            }
            letMsgBox = true;
        }
        /// <summary>
        /// Only checks that a node process with the saved id exists and has not exited.
        /// </summary>
        public static bool isRunningServer()
        {
            try
            {
                int id = getIdProcess();
                // An id of 0 means none was saved or settings could not be read, so it falls
                // through to false.
                if (id > 0)
                {
                    Process Proc = Process.GetProcessById(id);
                    return !Proc.HasExited && Proc.ProcessName == "node";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Server isn't running");
                return false;
            }
            return false;
        }
        


        /// <summary>
        /// Encodes as UTF-8 before Base64, matching the UTF-8 decode in Base64Decode.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            // Throws FormatException for text that is not valid Base64; readInfoFile relies on
            // this to detect a bad reply.
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        private static bool saveIdProcess(int id)
        {
            try
            {
                Properties.Settings.Default.idProcess = id;
                // Save persists the value, so it outlives this run of the tool.
                Properties.Settings.Default.Save();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private static int getIdProcess()
        {
            try
            {
                // Any settings failure returns 0, which every caller treats as no saved process.
                return Properties.Settings.Default.idProcess;
            }
            catch (Exception e)
            {
                return 0;
            }
        }
        public static bool saveIdService(int id)
        {
            try
            {
                Properties.Settings.Default.idService = id;
                Properties.Settings.Default.Save();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        public static int getIdService()
        {
            try
            {
                return Properties.Settings.Default.idService;
            }
            catch (Exception e)
            {
                return 0;
            }
        }

        /// <summary>
        /// Builds a random number of up to 9 digits. For example, digits 0,4,7 give 47, because a
        /// leading zero is dropped. A length of 0 or less builds an empty string, so the conversion
        /// fails and the result is 0.
        /// </summary>
        public static int GenerateNewCode(int CodeLength)
        {
            // Capped at 9 because 999999999 fits in an int, while a 10-digit value can exceed
            // 2147483647.
            CodeLength = CodeLength > 9 ? 9 : CodeLength;
            Random random = new Random();
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < CodeLength; i++)
            {
                builder.Append(random.Next(0, 10));
            }
            try
            {
                return Convert.ToInt32(builder.ToString());
            }
            catch (Exception e)
            {
                return 0;
            }
        }
    }
}

/*
 * A window for editing the database connection, the gateway port and password, and for creating,
 * starting and stopping the service and running or stopping the server, all through UtilsFiles. On
 * load it creates the config folder, the info file and the log, then fills the fields from the
 * saved settings and shows both states. Every action ends in report, which trims the result,
 * appends a timestamped line to the log, shows the result in a message box and refreshes the two
 * state labels. Save and Test connection both store the four connection fields as one JSON string
 * through saveFields. onProcessNoStart is static because it can be called on a thread other than
 * the window's, so it reaches the open window through BeginInvoke.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace witnav_setup
{
    public class formSetup : Form
    {
        private TextBox txtServer, txtDatabase, txtUser, txtPassword, txtPort, txtNewPassword;
        private Label lblService, lblServer;

        public formSetup()
        {
            Text = "witNAV gateway setup";
            ClientSize = new Size(380, 340);
            txtServer = addField("Server", 12, false);
            txtDatabase = addField("Database", 40, false);
            txtUser = addField("User", 68, false);
            txtPassword = addField("Password", 96, true);
            addButton("Save", 110, 124, btnSave_Click);
            addButton("Test connection", 220, 124, btnTest_Click);
            txtPort = addField("Port", 168, false);
            addButton("Change port", 240, 166, btnPort_Click);
            txtNewPassword = addField("New password", 196, true);
            addButton("Change password", 240, 194, btnNewPassword_Click);
            txtPort.Width = txtNewPassword.Width = 120;
            addButton("Create service", 12, 240, btnCreateService_Click);
            addButton("Start service", 136, 240, (s, e) => report("Start service", UtilsFiles.startService()));
            addButton("Stop service", 260, 240, (s, e) => report("Stop service", UtilsFiles.stopService()));
            lblService = addLabel("", 12, 272, 330);
            addButton("Run server", 12, 300, btnRunServer_Click);
            // Click handlers run in the order they were added, so myProcess_Exited runs with the
            // button as sender before the result is reported and the states are refreshed.
            addButton("Stop server", 122, 300, UtilsFiles.myProcess_Exited).Click += (s, e) => report("Stop server", "Server stopped");
            lblServer = addLabel("", 232, 305, 120);
            Load += formSetup_Load;
        }

        private Label addLabel(string text, int x, int y, int width)
        {
            Label label = new Label { Text = text, Location = new Point(x, y), Width = width };
            Controls.Add(label);
            return label;
        }
        private TextBox addField(string label, int y, bool masked)
        {
            addLabel(label, 12, y + 3, 95);
            // The control name is "txt" plus the label without spaces, so "Server" gives
            // "txtServer" and "New password" gives "txtNewpassword". Tests use these names to find
            // fields through Controls.
            TextBox field = new TextBox { Name = "txt" + label.Replace(" ", ""), Location = new Point(110, y), Width = 230, UseSystemPasswordChar = masked };
            Controls.Add(field);
            return field;
        }
        private Button addButton(string text, int x, int y, EventHandler click)
        {
            // Labels longer than 12 characters get a wider button: "Test connection" (15
            // characters) is 120 wide, and "Save" is 100 wide.
            Button button = new Button { Text = text, Location = new Point(x, y), Width = text.Length > 12 ? 120 : 100 };
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        private void formSetup_Load(object sender, EventArgs e)
        {
            UtilsFiles.createConfigDir();
            UtilsFiles.createInfoFile();
            UtilsFiles.createLogFile();
            // When the info file cannot be read, the fields start from an empty SQLConfig, so a
            // first run shows blank connection fields.
            SQLConfig config = UtilsFiles.readInfoFile() ? new SQLConfig(UtilsFiles.showInfoFile()) : new SQLConfig();
            txtServer.Text = config.server;
            txtDatabase.Text = config.database;
            txtUser.Text = config.user;
            txtPassword.Text = config.password;
            txtPort.Text = UtilsFiles.getPort().Trim();
            showStates();
        }

        private void showStates()
        {
            // The service is reported as "not created" unless it exists; only an existing service
            // is checked for running or stopped.
            lblService.Text = "Service: " + (!UtilsFiles.activeService() ? "not created" : UtilsFiles.startedService() ? "running" : "stopped");
            lblServer.Text = "Server: " + (UtilsFiles.isRunningServer() ? "running" : "stopped");
        }

        /// <summary>
        /// Logs an action with its result, shows the result and refreshes the states.
        /// </summary>
        private void report(string action, string result)
        {
            // Results are trimmed so that trailing whitespace or line breaks from the helpers stay
            // out of the log line and the message.
            result = result.Trim();
            UtilsFiles.appendLogInfo(DateTime.Now + " " + action + ": " + result);
            MessageBox.Show(result, action);
            showStates();
        }

        private bool saveFields()
        {
            SQLConfig config = new SQLConfig { server = txtServer.Text, database = txtDatabase.Text, user = txtUser.Text, password = txtPassword.Text };
            return UtilsFiles.writeInfoFile(JsonConvert.SerializeObject(config));
        }
        private void btnSave_Click(object sender, EventArgs e)
        {
            report("Save", saveFields() ? "Settings saved" : "Settings not saved");
        }
        private void btnTest_Click(object sender, EventArgs e)
        {
            // testConnectionSQL takes no arguments. The fields are saved first so that the test
            // sees the values now typed, and a failed save is not reported separately.
            saveFields();
            string answer = UtilsFiles.testConnectionSQL();
            // The helper answers the literal "false" on failure. Any other answer is shown as it
            // is.
            report("Test connection", answer == "false" ? "Connection failed" : answer);
        }
        private void btnPort_Click(object sender, EventArgs e)
        {
            report("Change port", UtilsFiles.changePort(txtPort.Text));
        }
        private void btnNewPassword_Click(object sender, EventArgs e)
        {
            report("Change password", UtilsFiles.changePassword(txtNewPassword.Text));
        }
        private void btnCreateService_Click(object sender, EventArgs e)
        {
            // An existing service is not replaced, and the saved id is left unchanged.
            if (UtilsFiles.activeService())
            {
                report("Create service", "The service already exists");
                return;
            }
            // createService takes no arguments, so the new six-digit code is stored as the service
            // id before the service is created.
            UtilsFiles.saveIdService(UtilsFiles.GenerateNewCode(6));
            report("Create service", UtilsFiles.createService());
        }
        private void btnRunServer_Click(object sender, EventArgs e)
        {
            UtilsFiles.runNodeServer();
            // Only the state right after the launch is checked. A server that fails to listen
            // later is reported separately through onProcessNoStart.
            report("Run server", UtilsFiles.isRunningServer() ? "Server started" : "Server not started");
        }

        /// <summary>
        /// Called from the thread that raised Exited: logs, then shows the message on the window's
        /// thread when a window is open.
        /// </summary>
        public static void onProcessNoStart()
        {
            UtilsFiles.appendLogInfo(DateTime.Now + " Run server: the server could not start");
            // When no setup window is open, as in tests, the failure is only logged.
            formSetup form = Application.OpenForms.OfType<formSetup>().FirstOrDefault();
            if (form != null)
            {
                // BeginInvoke queues the message and the refresh on the window's thread without
                // waiting, so the calling thread is not blocked by the message box.
                form.BeginInvoke(new Action(() => { MessageBox.Show("The server could not start", "Run server"); form.showStates(); }));
            }
        }
    }
}

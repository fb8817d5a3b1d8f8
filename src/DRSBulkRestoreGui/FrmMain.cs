/*
 * Windows front end over the command-line Program's static methods and settings. Open backup runs
 * OpenBackup synchronously on the UI thread with a splash screen, keeps the returned database in
 * _msgDb and lists its Users rows in the grid. Restore needs that database and runs the
 * connection, RestoreMessages and the G Suite mapping on a worker thread. Progress arrives through
 * Program.QueuedMessagesChanged on that worker thread and is marshalled back before it touches the
 * status label. Closing the window during a restore raises the shared cancelation flag.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ADODB;
using DRSBulkRestore;
using DRSBulkRestore.Lib;
using DRSBulkRestoreGui.Lib;
using CommandLineProgram = DRSBulkRestore.Program;

namespace DRSBulkRestoreGui
{
    /**************************************************************************************************/
    /// <summary>
    /// Opens a backup TAR and lists its users, then restores its messages to the target server and
    /// copies its G Suite mapping there.
    /// </summary>
    public class FrmMain : Form
    {
        /// <summary>
        /// The same static logger instance that the command-line Program uses.
        /// </summary>
        private LoggingNlog Log = CommandLineProgram.Log;
        private MessageDbFunctions _msgDb;
        /// <summary>
        /// True only while RestoreAsync runs, and read by FormClosing to decide whether to raise
        /// the cancel flag.
        /// </summary>
        private bool _restoreRunning;

        internal TextBox txtTarPath = new TextBox { Width = 420 };
        internal TextBox txtServer = new TextBox { Width = 160 };
        internal Label lblStatus = new Label { Dock = DockStyle.Bottom, Height = 40 };
        internal CustomDataGridView gridUsers = new CustomDataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false
        };

        public FrmMain()
        {
            Text = "DRS Bulk Restore";
            ClientSize = new Size(760, 460);

            Button btnBrowse = new Button { Text = "Browse..." };
            Button btnOpen = new Button { Text = "Open backup", AutoSize = true };
            Button btnRestore = new Button { Text = "Restore", AutoSize = true };
            btnBrowse.Click += btnBrowse_Click;
            btnOpen.Click += btnOpen_Click;
            // Async lambda, so the click handler returns at once; RestoreAsync catches its own
            // exceptions and shows them in the status label.
            btnRestore.Click += async (sender, e) => await RestoreAsync();

            FlowLayoutPanel pnlTop = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64 };
            pnlTop.Controls.AddRange(new Control[]
            {
                new Label { Text = "Backup TAR:", AutoSize = true }, txtTarPath, btnBrowse, btnOpen,
                new Label { Text = "Target server:", AutoSize = true }, txtServer, btnRestore
            });

            gridUsers.Columns.Add("Alias", "Alias");
            gridUsers.Columns.Add("DisplayName", "Display name");
            gridUsers.Columns.Add("SmtpAddress", "SMTP address");

            Controls.Add(gridUsers);
            Controls.Add(lblStatus);
            // Added last, so it is docked first and keeps the top. The status label then docks to
            // the bottom and the grid fills what remains.
            Controls.Add(pnlTop);

            // A static event, so this handler stays subscribed for the life of the process.
            CommandLineProgram.QueuedMessagesChanged += ShowQueuedMessages;
            FormClosing += (sender, e) =>
            {
                // The close is not cancelled; only the flag is set, for any code that checks it.
                if (_restoreRunning)
                    GlobalItems.UserCancelationRequested = true;
            };
        }

        /*************************************************************************************/
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "DRS backup (*.tar)|*.tar|All files|*.*" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    txtTarPath.Text = dlg.FileName;
            }
        }

        /*************************************************************************************/
        /// <summary>Parses the backup TAR into the message database and lists its users.</summary>
        internal void btnOpen_Click(object sender, EventArgs e)
        {
            Log.LogMethodEntry("btnOpen_Click", this);

            // Shown modeless with this form as its owner, and it stays up until the finally below
            // closes it, on success or on error.
            FrmSplashScreen splashScreen = new FrmSplashScreen();
            splashScreen.Show(this);
            try
            {
                // Runs on the UI thread, so the form does not respond until parsing ends, and only
                // the splash label's forced refresh shows progress.
                _msgDb = CommandLineProgram.OpenBackup(txtTarPath.Text, splashScreen);

                // Cleared first, so opening another backup replaces the list instead of adding to
                // it.
                gridUsers.Rows.Clear();
                Recordset rsUsers = new Recordset();
                rsUsers.Open("SELECT Alias, DisplayName, SMTPAddress FROM Users", _msgDb.MessageDbConnection,
                    CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockReadOnly);
                for (; !rsUsers.EOF; rsUsers.MoveNext())
                {
                    User user = new User
                    {
                        Alias = rsUsers.Fields["Alias"].Value,
                        DisplayName = rsUsers.Fields["DisplayName"].Value,
                        SmtpAddress = rsUsers.Fields["SMTPAddress"].Value
                    };
                    gridUsers.Rows.Add(user.Alias, user.DisplayName, user.SmtpAddress);
                }
                rsUsers.Close();
                gridUsers.ForceResize();
                // AllowUserToAddRows is false, so Rows.Count includes no new-row placeholder and
                // equals the number of users read.
                ShowStatus($"{gridUsers.Rows.Count} users found in the backup", false);
            }
            catch (Exception ex)
            {
                // Set back to null, so Restore refuses to run against a database that did not open
                // fully.
                _msgDb = null;
                ShowStatus(ex.Message, true);
            }
            finally
            {
                splashScreen.Close();
            }
        }

        /*************************************************************************************/
        /// <summary>Restores the opened backup's messages to the target server, then its G Suite mapping.</summary>
        internal async Task RestoreAsync()
        {
            Log.LogMethodEntry("RestoreAsync", this);

            if (_msgDb == null)
            {
                ShowStatus("Open a backup first", true);
                return;
            }

            // Read on the UI thread before Task.Run, because the worker must not touch controls.
            string strTarPath = txtTarPath.Text;
            string strServer = txtServer.Text;
            _restoreRunning = true;
            try
            {
                // The blocking restore runs on a pool thread. The await resumes on the UI thread,
                // so the ShowStatus calls after it may touch the label.
                VoiceMessages voiceMessages = await Task.Run(() =>
                {
                    // Sets the static server that both RestoreMessages and the mapping use.
                    CommandLineProgram.CxnServer = new Cisco.Unity.Connection.ConnectionServer(strServer);
                    VoiceMessages restored = CommandLineProgram.RestoreMessages(strTarPath, _msgDb);
                    // Runs after all pods finish, whether or not every message was sent. An
                    // exception here skips the result line and shows its message instead.
                    new GsuiteMap(CommandLineProgram.CxnServer, Log, strTarPath).PopulateGsuiteMappingOnTargetCnx();
                    return restored;
                });
                ShowStatus($"Messages sent: {voiceMessages.TotalMessagesSentToServer} of {voiceMessages.TotalMessagesQueued}, " +
                           $"failed: {voiceMessages.TotalFailedMessages}", false);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                _restoreRunning = false;
            }
        }

        /*************************************************************************************/
        private void ShowQueuedMessages(int pMessagesQueued)
        {
            // The event is raised on the restore's worker thread. BeginInvoke posts the update to
            // the UI thread without waiting, and it needs the window handle to exist.
            if (IsHandleCreated)
                BeginInvoke((Action)(() => ShowStatus($"{pMessagesQueued} messages still queued", false)));
        }

        private void ShowStatus(string pText, bool pIsError)
        {
            lblStatus.ForeColor = pIsError ? Color.Red : SystemColors.ControlText;
            lblStatus.Text = pText;
        }
    }
}

/*
 * Modeless progress window: FrmMain shows it while OpenBackup parses the TAR on the UI thread, and
 * SplashSecondLabelText puts the current step into the centred label.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DRSBulkRestore
{
    /**************************************************************************************************/
    /// <summary>A small window that shows what part of the backup is being parsed.</summary>
    public class FrmSplashScreen : Form
    {
        private readonly Label _secondLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public FrmSplashScreen()
        {
            Text = "Parsing backup...";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 80);
            Controls.Add(_secondLabel);
            // Added after the fill label, so it docks first and takes the top strip, and the fill
            // label gets the rest.
            Controls.Add(new Label { Text = "Parsing backup TAR into the message database:", Dock = DockStyle.Top });
        }

        public string SplashSecondLabelText
        {
            get { return _secondLabel.Text; }
            set
            {
                _secondLabel.Text = value;
                // Forces an immediate repaint, because the UI thread is busy parsing and would not
                // otherwise paint the new text.
                _secondLabel.Refresh();
            }
        }
    }
}

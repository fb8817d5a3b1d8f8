/*
 * Starts the GUI: enables visual styles, then runs FrmMain's message loop on an STA thread until
 * the window closes.
 */
using System;
using System.Windows.Forms;

namespace DRSBulkRestoreGui
{
    /**************************************************************************************************/
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FrmMain());
        }
    }
}

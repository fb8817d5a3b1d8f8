using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cisco.Unity.Connection;
using DRSBulkRestoreGui;
using DRSBulkRestoreGui.Lib;
using Xunit;

namespace DRSBulkRestore.Tests
{
    public class GuiTests : TestBackup
    {
        [Fact]
        public void OpeningABackupListsItsUsersAndAnErrorShowsInTheWindow()
        {
            using (FrmMain frmMain = new FrmMain())
            {
                // The test never creates this file, so opening it must fail and report the failure
                // in the status label.
                frmMain.txtTarPath.Text = Path.Combine(Folder, "missing.tar");
                // The handler is called directly with a null sender, so the form never has to be
                // shown or clicked.
                frmMain.btnOpen_Click(null, EventArgs.Empty);
                Assert.Contains("not a valid Connection backup", frmMain.lblStatus.Text);

                frmMain.txtTarPath.Text = CreateBackup();
                frmMain.btnOpen_Click(null, EventArgs.Empty);
                // Each grid row is joined with "|" as alias, display name and SMTP address; the
                // expected order is bob then dave.
                Assert.Equal(new[] { "bob|Bob Baker|bob@example.com", "dave|Dave Dunn|dave@example.com" },
                    frmMain.gridUsers.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
            }
        }

        /// <summary>
        /// Builds one pipe-separated map line: the message id, an old mailbox, "gs-" plus the id,
        /// three timestamps, the flag (default "1"), an old folder and five more fields, with a
        /// trailing empty field. For example, GsuiteMapLine("msg-3", "x") puts "x" where a number
        /// is expected.
        /// </summary>
        private static string GsuiteMapLine(string pMessageId, string pFlag = "1") =>
            $"{pMessageId}|old-mbx|gs-{pMessageId}|2019-03-07 14:05:09|2019-03-07 14:05:10|2019-03-07 14:05:11|{pFlag}|old-fld|0|0|0|1|label|";

        /// <summary>
        /// Mailstore unitymbxdb1 holds msg-1 and msg-2, and msg-2 is already in its map.
        /// unitymbxdb2 is listed in vw_MailboxStoreMap and holds msg-3. "WHERE 0" copies a table's
        /// columns with no rows, so unitymbxdb2 starts with an empty map. The returned value is
        /// used as the folder of the .db files.
        /// </summary>
        private string CreateTargetMailstores() => CreateInformixDatabases(@"
            INSERT INTO vw_MailboxStoreMap VALUES ('unitymbxdb2');
            INSERT INTO unitymbxdb1.vw_message VALUES ('msg-1', 'mbx-1', 'fld-1'), ('msg-2', 'mbx-2', 'fld-2');
            INSERT INTO unitymbxdb1.tbl_gsuitemap (messageobjectid) VALUES ('msg-2');
            ATTACH DATABASE 'unitymbxdb2.db' AS unitymbxdb2;
            CREATE TABLE unitymbxdb2.vw_message AS SELECT * FROM unitymbxdb1.vw_message WHERE 0;
            CREATE TABLE unitymbxdb2.tbl_gsuitemap AS SELECT * FROM unitymbxdb1.tbl_gsuitemap WHERE 0;
            INSERT INTO unitymbxdb2.vw_message VALUES ('msg-3', 'mbx-3', 'fld-3');");

        [Fact]
        public void GsuiteMapCopiesRowsSkipsMappedOnesAndFindsOtherMailstores()
        {
            string strInformix = CreateTargetMailstores();
            string strTarPath = CreateBackup(null, GsuiteMapLine("msg-1"), GsuiteMapLine("msg-2"), GsuiteMapLine("msg-3"));

            new GsuiteMap(new ConnectionServer("127.0.0.1"), Program.Log, strTarPath).PopulateGsuiteMappingOnTargetCnx();

            // Worked case: msg-1 gets mbx-1 and fld-1 from the target's vw_message, not old-mbx
            // and old-fld from its line. msg-2 keeps its bare row with only the id, so its line
            // was skipped, not merged. Dates are formatted so the comparison is on text.
            Assert.Equal(new[] { "msg-1|mbx-1|gs-msg-1|2019-03-07 14:05:09|1|fld-1|1|label", "msg-2|||||||" },
                Query("Data Source=" + Path.Combine(strInformix, "unitymbxdb1.db"),
                      "SELECT messageobjectid, mailboxobjectid, field2, time3, flag6, folderobjectid, flag11, field12 FROM tbl_gsuitemap ORDER BY 1")
                    .Select(r => string.Join("|", r.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : v))));
            // msg-3 is written to unitymbxdb2, the store whose vw_message holds it, so the stores
            // listed in vw_MailboxStoreMap are searched too.
            Assert.Equal(new[] { "msg-3|mbx-3|fld-3" },
                Query("Data Source=" + Path.Combine(strInformix, "unitymbxdb2.db"), "SELECT messageobjectid, mailboxobjectid, folderobjectid FROM tbl_gsuitemap")
                    .Select(r => string.Join("|", r)));
        }

        [Fact]
        public void GsuiteMapRollsBackTheWholeRunWhenAFlagIsNotANumber()
        {
            string strInformix = CreateTargetMailstores();
            string strTarPath = CreateBackup(null, GsuiteMapLine("msg-1"), GsuiteMapLine("msg-3", "x"));

            new GsuiteMap(new ConnectionServer("127.0.0.1"), Program.Log, strTarPath).PopulateGsuiteMappingOnTargetCnx();

            // msg-1's line was valid and came first, yet no row of it is left; only the row that
            // was there before remains.
            Assert.Equal(new object[] { "msg-2" }, Query("Data Source=" + Path.Combine(strInformix, "unitymbxdb1.db"),
                "SELECT messageobjectid FROM tbl_gsuitemap").Select(r => r[0]));
            // The rollback also covers the second store, where the bad msg-3 line was headed.
            Assert.Empty(Query("Data Source=" + Path.Combine(strInformix, "unitymbxdb2.db"), "SELECT * FROM tbl_gsuitemap"));

            // the mended backup is copied in the same run of the program
            new GsuiteMap(new ConnectionServer("127.0.0.1"), Program.Log, CreateBackup(null, GsuiteMapLine("msg-3"))).PopulateGsuiteMappingOnTargetCnx();
            // After the failed run, the same tables take a later run's row, so nothing the failed
            // run left behind blocks them.
            Assert.Single(Query("Data Source=" + Path.Combine(strInformix, "unitymbxdb2.db"), "SELECT * FROM tbl_gsuitemap"));
        }

        [Fact]
        public void TheLastVisibleNonFrozenColumnTakesTheSpareWidth()
        {
            // With row headers hidden, only the columns share the grid's width.
            using (CustomDataGridView grid = new CustomDataGridView { Width = 500, RowHeadersVisible = false })
            {
                grid.Columns.Add("A", "A");
                grid.Columns.Add("B", "B");
                grid.Columns.Add("C", "C");
                grid.Columns[2].Visible = false;
                foreach (DataGridViewColumn column in grid.Columns) column.Width = 60;

                grid.ForceResize();
                Assert.Equal(60, grid.Columns[0].Width);
                // Column C is hidden, so B is the last visible non-frozen column and gets the
                // rest: 500 - 3 - 60 (A's width) = 437.
                Assert.Equal(500 - 3 - 60, grid.Columns[1].Width);

                grid.Columns[0].Width = grid.Columns[1].Width = 60;
                grid.Columns[0].Frozen = grid.Columns[1].Frozen = true;
                grid.ForceResize();
                // With A and B frozen and C hidden, no column qualifies, so both keep 60.
                Assert.Equal(new[] { 60, 60 }, new[] { grid.Columns[0].Width, grid.Columns[1].Width });
            }
        }
    }
}

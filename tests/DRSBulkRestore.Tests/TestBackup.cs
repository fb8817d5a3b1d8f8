/*
 * Builds the inputs that the restore tests read and resets the program's shared static settings
 * before each test. CreateBackup puts pipe-delimited message, folder item and body part table
 * files for three messages, a mapping file and one WAV entry per message into a TAR, and can leave
 * any one of them out. CreateInformixDatabases runs the SQL script from the test output folder
 * against a SQLite database in the test's folder, and Query reads rows back so tests can check the
 * result. Each test gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Chilkat;
using DRSBulkRestore;
using DRSBulkRestore.Lib;
using ICSharpCode.SharpZipLib.Tar;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRSBulkRestore.Tests
{
    /// <summary>
    /// Makes DRS backup TARs and the target server's stand-in databases for the tests, and puts the
    /// program's static settings back before each test.
    /// </summary>
    public abstract class TestBackup : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, so each test instance gets its
        /// own temporary folder.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "drs-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The settings below are static and would otherwise carry over from the previous test; the
        /// assembly attribute turns off parallel tests so that two tests never reset them at once.
        /// </summary>
        protected TestBackup()
        {
            Directory.CreateDirectory(Folder);
            ChilkatComponent.AcceptsUnlockForTests = true;
            Program.SkipParsingTarIntoMdb = false;
            Program.NumberOfPods = 4;
            Program.MessagesPerSession = 50;
            GlobalItems.UserCancelationRequested = false;
        }

        public void Dispose()
        {
            // Deleting recursively removes the TAR, the databases and anything else the test
            // wrote.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// All the header lines go into one body part field, joined by the separator, instead of
        /// being stored as separate lines.
        /// </summary>
        protected static string Header(string pFrom, string pTo, string pSubject, string pId, bool pRead, bool pUrgent, bool pPrivate) =>
            string.Join(" @@&&##@@&&## ", $"From: {pFrom}", $"To: {pTo}", $"Subject: {pSubject}",
                "Date: Tue, 05 Mar 2019 14:07:09 +0000", $"Message-Id: <{pId}@example.com>",
                "X-CiscoUnity-Status: " + (pRead ? "READ" : "NEW"), "Importance: " + (pUrgent ? "High" : "Normal"),
                "Sensitivity: " + (pPrivate ? "Private" : "None"));

        /// <summary>
        /// A backup of three messages: msg-1 Alice to Bob, msg-2 Carol to Bob (urgent, private, unread),
        /// msg-3 Alice to Dave. pLeaveOut names a WAV or table file that the TAR does not hold.
        /// </summary>
        protected string CreateBackup(string pLeaveOut = null, params string[] pGsuiteMapLines)
        {
            // Columns are id, from, to, subject, read flag ("1" read), importance ("2" urgent) and
            // sensitivity ("1" private).
            string[][] messages =
            {
                new[] { "msg-1", "\"Alice Able\" <alice@example.com>", "\"Bob Baker\" <bob@example.com>", "First", "1", "0", "0" },
                new[] { "msg-2", "\"Carol Cole\" <carol@example.com>", "\"Bob Baker\" <bob@example.com>", "Second", "0", "2", "1" },
                new[] { "msg-3", "\"Alice Able\" <alice@example.com>", "\"Dave Dunn\" <dave@example.com>", "Third", "1", "0", "0" }
            };

            StringBuilder sbMessages = new StringBuilder(), sbFolderItems = new StringBuilder(), sbBodyParts = new StringBuilder();
            foreach (string[] m in messages)
            {
                // There are 17 columns, empty unless set; importance goes in column 2, sensitivity
                // in 3, the bracketed message id in 11 and the subject in 14.
                string[] message = Enumerable.Repeat("", 17).ToArray();
                message[0] = m[0]; message[1] = m[1]; message[2] = m[5]; message[3] = m[6]; message[4] = "2019-03-05 14:07:09";
                message[5] = "5551234"; message[8] = "1"; message[10] = "0"; message[11] = $"<{m[0]}@example.com>"; message[14] = m[3];
                sbMessages.AppendLine(string.Join("|", message));

                // There are 18 columns that default to "0"; column 2 holds the read flag and
                // column 13 the mailbox id, for example "mbx-msg-1".
                string[] folderItem = Enumerable.Repeat("0", 18).ToArray();
                folderItem[0] = m[0]; folderItem[2] = m[4]; folderItem[13] = "mbx-" + m[0];
                sbFolderItems.AppendLine(string.Join("|", folderItem));

                // a body part record is one line, or segments joined by a "\" line as msg-1's is here
                string[] bodyPart = Enumerable.Repeat("", 15).ToArray();
                bodyPart[0] = m[0]; bodyPart[4] = $"/var/opt/cisco/{m[0]}.wav"; bodyPart[14] = "0";
                // For msg-2, m[4] is "0", m[5] is "2" and m[6] is "1", so its header reads NEW,
                // High and Private.
                bodyPart[11] = Header(m[1], m[2], m[3], m[0], m[4] == "1", m[5] == "2", m[6] == "1");
                if (m[0] == "msg-1") bodyPart[13] = "\n\\\nx";
                sbBodyParts.AppendLine(string.Join("|", bodyPart));
            }

            string strTarPath = Path.Combine(Folder, "2019-03-05_UNITYMBXDB1_msgs.tar");
            using (TarOutputStream tar = new TarOutputStream(File.Create(strTarPath), Encoding.UTF8))
            {
                AddEntry(tar, "db/tbl_message.data", sbMessages.ToString(), pLeaveOut);
                AddEntry(tar, "db/tbl_folderitem.data", sbFolderItems.ToString(), pLeaveOut);
                AddEntry(tar, "db/tbl_bodypart.data", sbBodyParts.ToString(), pLeaveOut);
                // With no mapping lines, the entry holds only "\n".
                AddEntry(tar, "db/tbl_gsuitemap.data", string.Join("\n", pGsuiteMapLines) + "\n", pLeaveOut);
                // The WAV entries hold short text rather than real audio.
                foreach (string[] m in messages)
                    AddEntry(tar, $"audio/{m[0]}.wav", "RIFF-WAVE-" + m[0], pLeaveOut);
            }
            return strTarPath;
        }

        private static void AddEntry(TarOutputStream pTar, string pName, string pContent, string pLeaveOut)
        {
            // The match is on the file name only, so "msg-2.wav" or "tbl_bodypart.data" drops that
            // one entry, and null drops nothing.
            if (Path.GetFileName(pName) == pLeaveOut) return;
            byte[] bytes = Encoding.UTF8.GetBytes(pContent);
            TarEntry entry = TarEntry.CreateTarEntry(pName);
            // The size has to be set before PutNextEntry, because the header written there records
            // the entry's length.
            entry.Size = bytes.Length;
            pTar.PutNextEntry(entry);
            pTar.Write(bytes, 0, bytes.Length);
            pTar.CloseEntry();
        }

        /// <summary>Creates the target server's databases from stubs/informix.sql in a folder of the test's own.</summary>
        protected string CreateInformixDatabases(string pMoreSql = "")
        {
            string strFolder = Path.Combine(Folder, "informix");
            Directory.CreateDirectory(strFolder);
            // Environment variables belong to the whole process, so this value stays set after the
            // test and is replaced by the next call.
            Environment.SetEnvironmentVariable("INFORMIX_STANDIN_DIR", strFolder);
            // The script is read from the test assembly's output folder.
            string strScript = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "informix.sql"));
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(strFolder, "unitydirdb.db")))
            {
                conn.Open();
                string strCurrent = Environment.CurrentDirectory;
                // Any relative file paths in the script resolve inside strFolder; the finally
                // block restores the working folder even when the script fails.
                Environment.CurrentDirectory = strFolder;
                try
                {
                    // pMoreSql runs in the same batch, after the base script, so a test can add
                    // its own tables or rows.
                    new SqliteCommand(strScript + pMoreSql, conn).ExecuteNonQuery();
                }
                finally
                {
                    Environment.CurrentDirectory = strCurrent;
                }
            }
            return strFolder;
        }

        /// <summary>
        /// All rows are copied into arrays before the connection closes, so the result can be used
        /// after Query returns.
        /// </summary>
        protected static object[][] Query(string pConnectionString, string pSql)
        {
            using (SqliteConnection conn = new SqliteConnection(pConnectionString))
            {
                conn.Open();
                using (SqliteDataReader reader = new SqliteCommand(pSql, conn).ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<object[]>();
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    return rows.ToArray();
                }
            }
        }
    }
}

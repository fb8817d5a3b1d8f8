/*
 * Restores Gsuite mapping rows from a DRS message backup TAR into a Connection server's Informix
 * message database. PopulateGsuiteMappingOnTargetCnx extracts tbl_gsuitemap.data and reads it one
 * pipe-delimited line at a time. For each line it looks up the message's mailbox and folder ids,
 * through getIdsAndMailboxName and executeGetIDQuery, first in the current message database and
 * then in every other mailstore. Lines whose message is found and not already mapped are inserted.
 * One IfxCommand and one transaction are shared by every query. _messageDbName is also shared, and
 * it can be switched mid-run to the mailstore where a message was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRSBulkRestore.Lib;
using IBM.Data.Informix;
using System.Windows.Forms;
using System.IO;

namespace DRSBulkRestoreGui.Lib
{
    public class GsuiteMap
    {
        private string _pathToTarFile;
        private Cisco.Unity.Connection.ConnectionServer _connectionServer;
        private LoggingNlog Log;
        private Chilkat.Tar _tar = new Chilkat.Tar();
        private string _messageDbName;

        /// <summary>
        /// Throws when the TAR component can't be unlocked or the logger is null. A null connection
        /// server is stored as given.
        /// </summary>
        public GsuiteMap(Cisco.Unity.Connection.ConnectionServer pConnectionServer, LoggingNlog pLog, string pPathToTarFile)
        {
            Log = pLog;
            _pathToTarFile = pPathToTarFile;
            if (!_tar.UnlockComponent("YOUR-CHILKAT-UNLOCK-CODE"))
            {
                throw new ArgumentException("(error) failed unlocking Chilkat TAR component in GsuiteMap constructor");
            }
            if (pLog == null)
            {
                throw new ArgumentException("(error) null logger parameter passed to GsuiteMap constructor");
            }
            if ((pPathToTarFile != null) && pPathToTarFile.Contains("UNITYMBXDB"))
            {
                // Takes the marker plus the one character after it, so a path containing
                // "UNITYMBXDB1_x" yields "UNITYMBXDB1". This throws if fewer than 11 characters
                // follow the marker's start. Without the marker, _messageDbName stays null.
                _messageDbName = pPathToTarFile.Substring(pPathToTarFile.IndexOf("UNITYMBXDB"), 11);
            }
            _connectionServer = pConnectionServer;
        }

        /// <summary>
        /// Commits all inserts together only after the whole file is read. Any exception rolls back
        /// every row from this run, for example a non-numeric field in short.Parse or a failed
        /// query.
        /// </summary>
        public void PopulateGsuiteMappingOnTargetCnx()
        {
            Log.LogMethodEntry("PopulateGsuiteMappingOnTargetCnx", this);
            Chilkat.Tar tarinBitsRecover = new Chilkat.Tar();
            bool tarSuccess = tarinBitsRecover.UnlockComponent("YOUR-CHILKAT-UNLOCK-CODE");
            if (!tarSuccess)
            {
                Log.Error("Failed unlocking TAR component in PopulateGsuiteMappingOnTargetCnx", true, true);
            }
            string pathToGsuiteTemp = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "TempTAR");
            if (!Directory.Exists(pathToGsuiteTemp))
            {
                Directory.CreateDirectory(pathToGsuiteTemp);
            }
            // Paths inside the archive are discarded, so the matched file lands directly in
            // TempTAR under its bare name. The open at the next step depends on that.
            tarinBitsRecover.UntarFromDir = pathToGsuiteTemp;
            tarinBitsRecover.UntarDiscardPaths = true;
            tarinBitsRecover.UntarMatchPattern = "*tbl_gsuitemap.data";
            int filesExtracted = tarinBitsRecover.Untar(_pathToTarFile);
            if (filesExtracted < 1)
            {
                Log.Error("No tbl_gsuitemap.data file found in that TAR file - make sure you select a TAR file created for message backups by the DRS process.", true, true);
                return;
            }
            System.IO.StreamReader gsuitemapfile = System.IO.File.OpenText(Path.Combine(pathToGsuiteTemp, "tbl_gsuitemap.data"));
            IfxCommand _command = new IfxCommand();
            _command.Connection = _connectionServer.CxnDbConnection;
            IfxTransaction txn = _connectionServer.CxnDbConnection.BeginTransaction();
            _command.Transaction = txn;
            _command.CommandTimeout = 4000;
            string mailboxObjectId = null;
            string folderObjectId = null;
            try
            {
                while (!gsuitemapfile.EndOfStream)
                {
                    string line1 = gsuitemapfile.ReadLine();
                    if (!string.IsNullOrEmpty(line1))
                    {
                        string[] arraytbl_gsuitemap = line1.Split('|');
                        // Fields 0 to 12 are used below. Fields 1 and 7 from the backup are
                        // replaced by the mailbox and folder ids found on the target.
                        if (arraytbl_gsuitemap.Length < 14)
                        {
                            Log.Warn("Invalid GsuiteMap db line encountered in PopulateGsuiteMappingOnTargetCnx, fewer than 14 items:" + line1, true, true);
                        }
                        else
                        {
                            List<string> dbRsultDataSet = getIdsAndMailboxName(arraytbl_gsuitemap[0], _command);
                            // When the message exists in no mailstore on the target, the line is
                            // skipped without logging.
                            if ((dbRsultDataSet != null) && (dbRsultDataSet.Count != 0))
                            {
                                // The list order is fixed by executeGetIDQuery: mailbox id first,
                                // folder id second.
                                mailboxObjectId = dbRsultDataSet[0];
                                folderObjectId = dbRsultDataSet[1];
                                // This uses _messageDbName, which getIdsAndMailboxName may just
                                // have changed to the mailstore holding this message.
                                _command.CommandText = "SELECT * from " + _messageDbName + ":tbl_gsuitemap where messageobjectid = ?";
                                _connectionServer.DatabaseFunctions.addParametertoCommand(_command, arraytbl_gsuitemap[0]);
                                IfxDataReader dataReader = _command.ExecuteReader();
                                // An existing mapping is left untouched and counted as done, so
                                // running the restore again does not insert duplicates.
                                if (dataReader.HasRows)
                                {
                                    Log.Info("   Gsuite mapping already present in Connection for messageobjectid :" + arraytbl_gsuitemap[0], false, true, ConsoleColor.Gray);
                                    dataReader.Close();
                                    continue;
                                }
                                dataReader.Close();
                                _command.CommandText = "insert into " + _messageDbName + ":tbl_gsuitemap values(?,?,?,?,?,?,?,?,?,?,?,?,?)";
                                _connectionServer.DatabaseFunctions.addParametertoCommand(_command, arraytbl_gsuitemap[0], mailboxObjectId,
                                    arraytbl_gsuitemap[2], convertDateFormatToInformix(arraytbl_gsuitemap[3]),
                                    convertDateFormatToInformix(arraytbl_gsuitemap[4]), convertDateFormatToInformix(arraytbl_gsuitemap[5]),
                                    short.Parse(arraytbl_gsuitemap[6]), folderObjectId, short.Parse(arraytbl_gsuitemap[8]), short.Parse(arraytbl_gsuitemap[9]),
                                    short.Parse(arraytbl_gsuitemap[10]), short.Parse(arraytbl_gsuitemap[11]), arraytbl_gsuitemap[12]);
                                int rowsInserted = _command.ExecuteNonQuery();
                                if (rowsInserted <= 0)
                                {
                                    Log.Error("Not able to restore gsuite mapping for messageobjectid : " + arraytbl_gsuitemap[0], true, true);
                                }
                            }
                        }
                    }
                }
                txn.Commit();
            }
            catch (Exception e)
            {
                Log.Error("Not able to restore gsuite mapping, rolling back : " + e.Message, true, true);
                Log.Error(e.StackTrace, true, true);
                Log.Error(e.Message, true, true);
                txn.Rollback();
            }
            finally
            {
                _command.Parameters.Clear();
                gsuitemapfile.Close();
            }
        }

        private string convertDateFormatToInformix(string pmdbdate)
        {
            string converteddate = null;
            try
            {
                // If TryParse fails, the out argument is set to DateTime.MinValue, not the Now
                // assigned here. The result is then "0001-01-01 00:00:00".
                DateTime mdbdateinlocal = DateTime.Now;
                DateTime.TryParse(pmdbdate, out mdbdateinlocal);
                converteddate = mdbdateinlocal.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception e)
            {
                Log.Error("(error) in convertDateFormatToInformix on GsuiteMap:" + e.Message, true, true);
            }
            return converteddate;
        }

        /// <summary>
        /// Returns the mailbox and folder ids as a two-item list, or an empty list when no
        /// mailstore has the message. On a hit in another mailstore, that store becomes
        /// _messageDbName for this and all later lines.
        /// </summary>
        private List<string> getIdsAndMailboxName(string messageobjectid, IfxCommand _command)
        {
            List<string> dbRsultDataSet = executeGetIDQuery(messageobjectid, _command);
            if ((dbRsultDataSet != null) && (dbRsultDataSet.Count != 0))
            {
                return dbRsultDataSet;
            }
            List<string> alldbsforconnection = getMailstoreNames(_command);
            foreach (string mailstorename in alldbsforconnection)
            {
                // Skips the store already searched in the first query. The comparison is
                // case-sensitive against _messageDbName, so a store whose name differs only in
                // case is not skipped.
                if (mailstorename.ToUpper() == _messageDbName)
                    continue;
                dbRsultDataSet = executeGetIDQuery(messageobjectid, _command, mailstorename);
                if ((dbRsultDataSet != null) && (dbRsultDataSet.Count != 0))
                {
                    _messageDbName = mailstorename;
                    return dbRsultDataSet;
                }
            }
            return dbRsultDataSet;
        }

        /// <summary>
        /// When pmessageDbName is omitted, the query runs against _messageDbName. Only the first
        /// matching row is read.
        /// </summary>
        private List<string> executeGetIDQuery(string pmessageobjectid, IfxCommand _pcommand, string pmessageDbName = null)
        {
            List<string> returndataset = new List<string>();
            if (pmessageDbName == null)
            {
                pmessageDbName = _messageDbName;
            }
            _pcommand.CommandText = "select folderobjectid, mailboxobjectid from " + pmessageDbName + ":vw_message where messageobjectid=?";
            _connectionServer.DatabaseFunctions.addParametertoCommand(_pcommand, pmessageobjectid);
            IfxDataReader rdr = _pcommand.ExecuteReader();
            if (!rdr.Read())
            {
                rdr.Close();
                return returndataset;
            }
            returndataset.Add(rdr["mailboxobjectid"].ToString());
            returndataset.Add(rdr["folderobjectid"].ToString());
            rdr.Close();
            return returndataset;
        }

        /// <summary>
        /// Lists the database name of every mailstore in the directory. An empty list is logged as
        /// an error and returned, which makes the caller's search loop do nothing.
        /// </summary>
        private List<string> getMailstoreNames(IfxCommand _pcommand)
        {
            List<string> returnetmailstorenames = new List<string>();
            _pcommand.CommandText = "SELECT MailDatabase FROM unitydirdb:vw_MailboxStoreMap";
            IfxDataReader rdr = _pcommand.ExecuteReader();
            if (!rdr.Read())
            {
                Log.Error("(error) No mailstores found in getMailstoreNames on GsuiteMap.cs", true, true);
                rdr.Close();
                return returnetmailstorenames;
            }
            do
            {
                returnetmailstorenames.Add(rdr[0].ToString());
            } while (rdr.Read());
            rdr.Close();
            return returnetmailstorenames;
        }
    }
}

/*
 * Pulls three pipe-delimited table dumps out of a TAR backup and loads their records into the
 * tables of the message database through ADODB recordsets, then derives a recipient list from what
 * was loaded. ParseTarFileForData drives the sequence: it loads folder items, message parts and
 * messages, in that order, and then fills in recipients. Each loader extracts its one data file
 * into a TempTAR folder beside the executable, parses it line by line and adds rows through a
 * recordset field that its helper methods also write to. Recipient derivation reads back the
 * Messages and MessageParts rows, so it must run last. The public counters hold totals for callers
 * to read once parsing is done.
 */
using ADODB;
using Chilkat;
using NLog;
using System;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Cisco.Utility;

namespace DRSBulkRestore.Lib
{
    public class TarExtractionMethods
    {
        /// <summary>
        /// Unlocked in the constructor, which throws if that fails; every extraction method below
        /// creates and unlocks its own Tar instead of using this one.
        /// </summary>
        private Tar _tar = new Tar();
        /// <summary>
        /// Archive path checked by CanAccessTarFile in the constructor; each Pull method untars
        /// from it again.
        /// </summary>
        private string _pathToTarFile;
        private LoggingNlog Log;
        private MessageDbFunctions _msgDb;
        private FrmSplashScreen _splashScreen;
        /// <summary>
        /// Opened by PullMessagePartsFromDrf and written by AddMessagePartToDatabase for each
        /// parsed record, so it must be open before that helper is called.
        /// </summary>
        private ADODB.Recordset rsMessageParts;
        private ADODB.Recordset rsMessages;
        /// <summary>
        /// Opened by PullRecipientsFromMessages and searched and appended to by
        /// AddSubscriberToDatabase while it stays open.
        /// </summary>
        private ADODB.Recordset rsSubscribers;
        private ADODB.Recordset rsFolderItems;
        /// <summary>
        /// Totals filled either from table counts when parsing is skipped or as rows are added;
        /// AddSubscriberToDatabase sets lTotalUsers to 1 when the Users table starts empty.
        /// </summary>
        public int lTotalUsers;
        public int lTotalMessages;
        public int lTotalMessageParts;

        /// <summary>
        /// Any failed precondition throws ArgumentException, so a constructed instance always has a
        /// logger, a readable archive and a database helper; the splash screen may stay null and is
        /// only checked before label updates.
        /// </summary>
        public TarExtractionMethods(LoggingNlog pLog, string pPathToTarFile, MessageDbFunctions pMessageDb, FrmSplashScreen pSplashScreen = null)
        {
            Log = pLog;
            _pathToTarFile = pPathToTarFile;

            if (!_tar.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
                throw new ArgumentException("(error) failed unlocking Chilkat TAR component in TarExtractionMethods constructor");

            if (pLog == null)
                throw new ArgumentException("(error) null logger parameter passed to TarExtractionMethods constructor");

            // This check must come after the logger null check, because CanAccessTarFile writes to
            // Log first and would fail on a null logger.
            if (!CanAccessTarFile(pPathToTarFile))
                throw new ArgumentException("(error) TAR file referenced is not a valid Connection backup");

            if (pMessageDb == null)
                throw new ArgumentException("Error - null MessageDbFunctions instance passed to TarExtractionMethods creator");

            _splashScreen = pSplashScreen;
            _msgDb = pMessageDb;
        }

        /// <summary>
        /// Needed sometimes as a trigger for loading chilkat library DLLs x86/x64
        /// </summary>
        /// <param name="pPathToTarFile"></param>
        /// <returns></returns>
        public bool CanAccessTarFile(string pPathToTarFile)
        {
            Log.LogMethodEntry("CanAccessTarFile", this);

            // A throwaway Tar in a using block gives a yes/no check without touching _tar. An
            // unlock failure, an empty path or a missing file gives false; otherwise VerifyTar
            // decides.
            using (Chilkat.Tar tmpTar = new Chilkat.Tar())
            {
                if (!tmpTar.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
                {
                    Log.Error("(error) unlcoking ChilKat Tar component in CanAccessTarFile on TarDecryptionMethods.cs");
                    return false;
                }

                if (String.IsNullOrEmpty(pPathToTarFile) || !File.Exists(pPathToTarFile))
                {
                    Log.Error("(error) invalid path passed to CanAccessTarFile on TarDecryptionMethods.cs:" + pPathToTarFile);
                    return false;
                }

                return tmpTar.VerifyTar(pPathToTarFile);
            }
        }

        /// <summary>
        /// Returns false only when the argument is null or unlocking fails. pDbFunctions is only
        /// null-checked; all queries and recordsets go through _msgDb from the constructor.
        /// </summary>
        public bool ParseTarFileForData(MessageDbFunctions pDbFunctions)
        {
            Log.LogMethodEntry("ParseTarFileForData", this);

            if (pDbFunctions == null)
            {
                Log.Error("(error) null dbFunctions instance passed to ParseTarFileforData");
                return false;
            }

            if (!new Tar().UnlockComponent(""))
            {
                Log.Error("(error) unlcoking Chilkat Tar component in ParseTarFileForData");
                return false;
            }

            // With this flag set, the TAR is not read at all. The counters are loaded from the row
            // counts already in the MDB tables, and the method returns true.
            if (Program.SkipParsingTarIntoMdb == true)
            {
                Log.Info("Skipping parsing of TAR file and using existing MDB file...", false);

                using (OleDbConnection tmpConn = new OleDbConnection(_msgDb.MdbConnectionString))
                {
                    tmpConn.Open();

                    OleDbCommand cmd = new OleDbCommand("select count(*) from messages", tmpConn);
                    lTotalMessages = (int)cmd.ExecuteScalar();

                    cmd = new OleDbCommand("select count(*) from users", tmpConn);
                    lTotalUsers = (int)cmd.ExecuteScalar();

                    cmd = new OleDbCommand("select count(*) from MessageParts", tmpConn);
                    lTotalMessageParts = (int)cmd.ExecuteScalar();

                    cmd.Dispose();
                }

                return true;
            }

            // Folder items, message parts and then messages are loaded before
            // PullRecipientsFromMessages, which reads the Messages and MessageParts rows back. The
            // counts the loaders return are not checked, so the method returns true once all four
            // steps have run.
            Log.Info("Parsing FolderItems Into MDB file...");
            if (_splashScreen != null)
                _splashScreen.SplashSecondLabelText = "FolderItems...";

            PullFolderItemsFromDrf();

            Log.Info("Parsing MessageParts Into MDB file...");
            if (_splashScreen != null)
                _splashScreen.SplashSecondLabelText = "MessageParts...";

            PullMessagePartsFromDrf();

            Log.Info("Parsing Messages Into MDB file...");
            if (_splashScreen != null)
                _splashScreen.SplashSecondLabelText = "Messages...";

            PullMessagesFromDrf();

            Log.Info("Parsing Users Into MDB file...");
            if (_splashScreen != null)
                _splashScreen.SplashSecondLabelText = "Users...";

            PullRecipientsFromMessages();
            return true;
        }

        /// <summary>
        /// Returns the number of records handed to ProcessMessageBodyRecord, or 0 if unlocking or
        /// extraction fails. Unlike the other two data files, a body-part record can span several
        /// physical lines.
        /// </summary>
        private int PullMessagePartsFromDrf()
        {
            Log.LogMethodEntry("PullMessagePartsFromDrf", this);

            Chilkat.Tar tmpTar = new Tar();
            if (!tmpTar.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
            {
                Log.Error("Failed unlocking TAR component in PullMEssagePartsFromDrf");
                return 0;
            }

            // Extracts into a TempTAR folder next to the executable and creates it on first use.
            // Any earlier copy of the file there is overwritten by the new extraction.
            string strTarExtractionPath = Path.Combine(Directory.GetParent(Application.ExecutablePath).ToString(), "TempTAR");
            if (!Directory.Exists(strTarExtractionPath)) Directory.CreateDirectory(strTarExtractionPath);
            tmpTar.UntarFromDir = strTarExtractionPath;      // extract to specified dir
            // With paths discarded, the member lands directly in TempTAR under its bare name,
            // which is the path File.OpenText opens below. The leading * in the pattern matches
            // that name inside any archive folder.
            tmpTar.UntarDiscardPaths = true;
            
            tmpTar.UntarMatchPattern = "*tbl_bodypart.data";

            int iResult = tmpTar.Untar(_pathToTarFile);
            // A result below 1 means no matching member was extracted, so no MessageParts rows are
            // added.
            if (iResult < 1)
            {
                Log.Error("No tbl_BodyPart.data file found in that TAR file - make sure you select a TAR file created for message backups by the DRS process.");
                return 0;
            }

            // A client-side keyset cursor with pessimistic locking lets AddNew and Update append
            // rows one at a time for the length of the parse.
            rsMessageParts = new ADODB.Recordset();
            rsMessageParts.CursorLocation = CursorLocationEnum.adUseClient;
            rsMessageParts.Open("SELECT * FROM MessageParts", _msgDb.MessageDbConnection, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockPessimistic, -1);

            StreamReader reader = File.OpenText(Path.Combine(strTarExtractionPath, "tbl_bodypart.data"));

            int iCount = 0;
            string strCurrentRecord = "";
            // A line that is exactly a backslash joins the lines on either side of it into one
            // record, so the loop reads one line ahead before deciding whether the record is
            // finished. For example, lines A, \, B, C give one record made of A and B, then one
            // made of C. At end of file the look-ahead is null, which is not a backslash, so the
            // last record is still processed.
            string strNextLine = reader.ReadLine();
            while (strNextLine != null)
            {
                if (strNextLine == "\\") strNextLine = reader.ReadLine();

                strCurrentRecord += strNextLine + Environment.NewLine;

                string strPotentialProgressLine = reader.ReadLine();
                if (strPotentialProgressLine != "\\")
                {
                    iCount++;
                    ProcessMessageBodyRecord(strCurrentRecord);
                    strCurrentRecord = "";         // the line read ahead starts the next record
                }
                strNextLine = strPotentialProgressLine;
            }

            reader.Close();
            rsMessageParts.Close();

            return iCount;
        }

        /// <summary>
        /// Needs at least 15 pipe-separated fields. Field 0 is the message object id, field 4 a
        /// path whose file name alone is kept, field 11 the header text and field 14 the sequence
        /// number. Shorter records are logged and skipped.
        /// </summary>
        private void ProcessMessageBodyRecord(string pRecord)
        {
            Log.LogMethodEntry("ProcessMessageBodyRecord", "TarExtractionMethods");

            string[] strParts = pRecord.Split(new char[] { '|' });

            if (strParts.Length < 15)
            {
                Log.Warn("Not enough parts found in record in ProcessBodyRecord:" + pRecord);
                return;
            }

            string strMessageObjectID = strParts[0];
            string strHeader = strParts[11];
            string strWAVFileName = Path.GetFileName(strParts[4]);
            int iSequenceNumber = strParts[14].ToInt();

            // Headers of 10 characters or fewer are rejected here. Lengths 11 to 13 pass this
            // check but are then rejected by the 14-character check in AddMessagePartToDatabase.
            if (strHeader.Length > 10)
            {
                // The marker sequence stands in for line breaks inside the one-line record;
                // putting the breaks back lets the text parse as mail headers.
                strHeader = strHeader.Replace(" @@&&##@@&&## ", Environment.NewLine);
                AddMessagePartToDatabase(strHeader, strMessageObjectID, iSequenceNumber, strWAVFileName);
            }
            else
                Log.Warn("Message header file not long enough in ProcessMessageBodyRecord:" + strHeader);
        }

        /// <summary>
        /// Turns one header block into one MessageParts row and increments lTotalMessageParts. It
        /// returns early, without adding a row, when the object id, header or file name is empty or
        /// invalid, or when there is no TO header.
        /// </summary>
        private void AddMessagePartToDatabase(string strHeader, string strMessageObjectID, int iSequenceNumber, string strWAVFileName)
        {
            Log.LogMethodEntry("AddMessagePartToDatabase", "TarExtractionMethods");

            string strTmp;
            string strAlias = "", strSMTPAddress = "", strDisplayName = "";

            Chilkat.Email eml = new Chilkat.Email();

            if (String.IsNullOrEmpty(strMessageObjectID))
            {
                Log.Error("Empty strMessageObjectId passed to AddMessagePartToDatabase for message");
                return;
            }

            Log.Debug("Processing messageId=" + strMessageObjectID);

            if (String.IsNullOrEmpty(strHeader) || strHeader.Length < 14)
            {
                Log.Error("Invalid header passed to AddMessagePartToDatabase");
                return;
            }

            if (String.IsNullOrEmpty(strWAVFileName))
            {
                Log.Error("Empty strWavFileName passed to AddMessagePartToDatabase for message:" + strMessageObjectID, false);
                return;
            }

            // load email info to use for message part things like To/From etc
            string strEmailTempFilePath = Path.Combine(System.IO.Directory.GetParent(Application.ExecutablePath).ToString(), "temp.enc");

            // The header is written to a fixed file next to the executable and then loaded with
            // LoadEml, so each call deletes the previous call's file and overwrites it.
            if (File.Exists(strEmailTempFilePath))
                File.Delete(strEmailTempFilePath);

            Log.Debug("Opening stream file for header");
            StreamWriter sw = new StreamWriter(strEmailTempFilePath);
            sw.WriteLine(strHeader);
            sw.Close();

            Log.Debug("Loading header file into EML...");
            eml.LoadEml(strEmailTempFilePath);

            Log.Debug("Loading properties into email fields...");

            strTmp = eml.GetHeaderField("TO");
            if (String.IsNullOrEmpty(strTmp))
            {
                Log.Error("Email failed to parse out TO field from headerinfo:" + strHeader, false);
                return;
            }

            // Each comma-separated TO entry is parsed on its own, and its SMTP address is appended
            // with a trailing comma. An entry that fails to parse still adds a comma with an empty
            // address.
            string[] strTos = strTmp.Split(new char[] { ',' });
            Log.Debug(String.Format("TO entrie contains {0} entries", strTos.Length));

            string strToCommaSeparatedValues = "";
            foreach (string strTo in strTos)
            {
                // The alias and display name are overwritten for each entry, so the row stores
                // those of the last TO entry beside the full address list.
                ParseOutAddressString(strTo, out strAlias, out strDisplayName, out strSMTPAddress);
                strToCommaSeparatedValues += strSMTPAddress + ",";
            }

            if (strToCommaSeparatedValues.Length == 0)
            {
                Log.Warn("Empty TO list found in AddMessagePartToDatabase:" + strTmp);
                return;
            }

            // Removes the trailing comma, so two entries that both parse give address1,address2.
            strToCommaSeparatedValues = strToCommaSeparatedValues.TrimEnd(new char[] { ',' });
            Log.Debug("To list for messageid " + strMessageObjectID + " is " + strToCommaSeparatedValues);

            rsMessageParts.AddNew();
            rsMessageParts.Fields["FileName"].Value = strWAVFileName;
            rsMessageParts.Fields["SequenceNumber"].Value = iSequenceNumber;
            rsMessageParts.Fields["Header"].Value = strHeader;

            rsMessageParts.Fields["ToAlias"].Value = strAlias;
            rsMessageParts.Fields["ToAddress"].Value = strToCommaSeparatedValues;
            rsMessageParts.Fields["ToDisplayName"].Value = strDisplayName;
            rsMessageParts.Fields["MessageObjectID"].Value = strMessageObjectID;
            rsMessageParts.Fields["FromAddress"].Value = eml.FromAddress;
            rsMessageParts.Fields["FromDisplayName"].Value = eml.FromName;

            rsMessageParts.Fields["ArrivalTime"].Value = eml.LocalDate;
            strTmp = eml.GetHeaderField("Message-Id");
            rsMessageParts.Fields["MessageID"].Value = strTmp;
            strTmp = eml.GetHeaderField("X-CiscoUnity-CallerAni");
            rsMessageParts.Fields["CallerANI"].Value = strTmp;
            rsMessageParts.Fields["Subject"].Value = eml.Subject;

            // If the status header says new, the part is unread. If there is no status header, the
            // IMAP seen header decides, and only the value NO means unread. Any other status value
            // means read.
            strTmp = eml.GetHeaderField("X-CiscoUnity-Status");
            if (!String.IsNullOrEmpty(strTmp) && strTmp.Equals("new", StringComparison.InvariantCultureIgnoreCase))
            {
                rsMessageParts.Fields["Read"].Value = false;
            }
            else if (String.IsNullOrEmpty(strTmp))
            {
                // sometimes we only have a IMAP one
                strTmp = eml.GetHeaderField("chk-imap-seen");
                if (!String.IsNullOrEmpty(strTmp) && strTmp.Equals("NO", StringComparison.InvariantCultureIgnoreCase))
                {
                    rsMessageParts.Fields["Read"].Value = false;
                }
                else
                {
                    rsMessageParts.Fields["Read"].Value = true;
                }
            }
            else
            {
                rsMessageParts.Fields["Read"].Value = true;
            }

            // These three flags are written only when their header is present; otherwise the
            // column keeps the table's default.
            strTmp = eml.GetHeaderField("Importance");
            if (!String.IsNullOrEmpty(strTmp))
                rsMessageParts.Fields["PriorityUrgent"].Value = strTmp.Equals("High", StringComparison.CurrentCultureIgnoreCase);

            strTmp = eml.GetHeaderField("Sensitivity");
            if (!String.IsNullOrEmpty(strTmp))
                rsMessageParts.Fields["SensitivityPrivate"].Value = strTmp.Equals("Private", StringComparison.InvariantCultureIgnoreCase);

            strTmp = eml.GetHeaderField("X-CiscoUnity-Secure");
            if (!String.IsNullOrEmpty(strTmp))
                rsMessageParts.Fields["IsSecure"].Value = strTmp.Equals("IsSecure", StringComparison.InvariantCultureIgnoreCase);

            rsMessageParts.Update();
            // The counter is incremented only after Update succeeds, so it counts rows actually
            // added during this run.
            lTotalMessageParts++;
        }

        /// <summary>
        /// Each non-empty line is one record with at least 17 pipe-separated fields. Returns the
        /// number of non-empty lines, which includes records skipped as invalid, or 0 if unlocking
        /// or extraction fails.
        /// </summary>
        private int PullMessagesFromDrf()
        {
            Log.LogMethodEntry("PullMessagesFromDrf", this);

            Chilkat.Tar tmpTar = new Tar();
            if (!tmpTar.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
            {
                Log.Error("Failed unlocking TAR component in PullMessagesFromDrf");
                return 0;
            }

            string strTarExtractionPath = Path.Combine(Directory.GetParent(Application.ExecutablePath).ToString(), "TempTAR");
            if (!Directory.Exists(strTarExtractionPath)) Directory.CreateDirectory(strTarExtractionPath);
            tmpTar.UntarFromDir = strTarExtractionPath;      // extract to specified dir
            tmpTar.UntarDiscardPaths = true;

            tmpTar.UntarMatchPattern = "*tbl_message.data";

            int iResult = tmpTar.Untar(_pathToTarFile);
            if (iResult < 1)
            {
                Log.Error("No tbl_message.data file found in that TAR file - make sure you select a TAR file created for message backups by the DRS process.");
                return 0;
            }

            rsMessages = new ADODB.Recordset();
            rsMessages.CursorLocation = CursorLocationEnum.adUseClient;
            rsMessages.Open("SELECT * FROM Messages", _msgDb.MessageDbConnection, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockPessimistic, -1);

            StreamReader reader = File.OpenText(Path.Combine(strTarExtractionPath, "tbl_message.data"));

            int iCount = 0;
            while (!reader.EndOfStream)     // each line has a record with pipe separated pieces
            {
                string strCurrentRecord = reader.ReadLine();

                if (String.IsNullOrEmpty(strCurrentRecord)) continue;

                // Counted before validation, so the return value can exceed the number of rows
                // added.
                iCount++;

                string[] strParts = strCurrentRecord.Split(new char[] { '|' });
                if (strParts.Length < 17)
                {
                    Log.Warn("Invalid message db line encountered in PullMessagesFromDrf, fewer than 17 items:" + strCurrentRecord);
                    continue;
                }

                string strMessageAddressString = strParts[1];            // expect delimited to first, using SMTP address delimited by \" <>
                string strAlias, strSmtpAddress, strDisplayName;
                // Field 1 holds the sender. A record whose sender yields no alias is logged and
                // skipped, so no Messages row is added for it.
                ParseOutAddressString(strMessageAddressString, out strAlias, out strDisplayName, out strSmtpAddress);

                if (String.IsNullOrEmpty(strAlias))
                {
                    Log.Warn("Unable to parse out SMTP address in PullMessagesFromDrf:" + strCurrentRecord);
                    continue;
                }

                rsMessages.AddNew();
                rsMessages.Fields["ObjectId"].Value = strParts[0];
                rsMessages.Fields["FromAlias"].Value = strAlias;
                rsMessages.Fields["FromAddress"].Value = strSmtpAddress;
                rsMessages.Fields["FromDisplayName"].Value = strDisplayName;
                rsMessages.Fields["CreationTime"].Value = strParts[4];
                rsMessages.Fields["Subject"].Value = strParts[14];
                rsMessages.Fields["Type"].Value = strParts[8];
                rsMessages.Fields["CallerANI"].Value = strParts[5];
                rsMessages.Fields["HandlerID"].Value = strParts[12];
                rsMessages.Fields["rfc822MessageID"].Value = strParts[11];
                // Sensitivity and secure are true for any value other than 0, while priority is
                // urgent only for exactly 2. Empty fields leave the column unset.
                if (!String.IsNullOrEmpty(strParts[3]))
                    rsMessages.Fields["sensitivityPrivate"].Value = !strParts[3].Equals("0");
                if (!String.IsNullOrEmpty(strParts[2]))
                    rsMessages.Fields["priorityUrgent"].Value = strParts[2].Equals("2");
                if (!String.IsNullOrEmpty(strParts[10]))
                    rsMessages.Fields["IsSecure"].Value = !strParts[10].Equals("0");

                rsMessages.Update();
            }

            // RecordCount covers every row in the Messages table, including any already there
            // before this run, not just the ones added here.
            lTotalMessages = rsMessages.RecordCount;
            reader.Close();
            rsMessages.Close();

            return iCount;
        }

        /// <summary>
        /// Each non-empty line needs at least 18 pipe-separated fields. Field 0 is the message id,
        /// field 13 the mailbox id, and fields 5, 7, 2 and 17 are flags. Returns the count of
        /// non-empty lines, or 0 if unlocking or extraction fails.
        /// </summary>
        private int PullFolderItemsFromDrf()
        {
            Log.LogMethodEntry("PullFolderItemsFromDrf", this);

            Chilkat.Tar tmpTar = new Tar();
            if (!tmpTar.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
            {
                Log.Error("Failed unlocking TAR component in PullMessagesFromDrf");
                return 0;
            }

            string strTarExtractionPath = Path.Combine(Directory.GetParent(Application.ExecutablePath).ToString(), "TempTAR");
            if (!Directory.Exists(strTarExtractionPath)) Directory.CreateDirectory(strTarExtractionPath);
            tmpTar.UntarFromDir = strTarExtractionPath;      // extract to specified dir
            tmpTar.UntarDiscardPaths = true;

            tmpTar.UntarMatchPattern = "*tbl_folderitem.data";

            int iResult = tmpTar.Untar(_pathToTarFile);
            if (iResult < 1)
            {
                Log.Error("No tbl_folderitem.data file found in that TAR file - make sure you select a TAR file created for message backups by the DRS process.");
                return 0;
            }

            rsFolderItems = new ADODB.Recordset();
            rsFolderItems.CursorLocation = CursorLocationEnum.adUseClient;
            rsFolderItems.Open("SELECT * FROM FolderItems", _msgDb.MessageDbConnection, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockPessimistic, -1);

            StreamReader reader = File.OpenText(Path.Combine(strTarExtractionPath, "tbl_folderitem.data"));

            int iCount = 0;
            while (!reader.EndOfStream)     // each line has a record with pipe separated pieces
            {
                string strCurrentRecord = reader.ReadLine();

                if (String.IsNullOrEmpty(strCurrentRecord)) continue;

                iCount++;

                string[] strParts = strCurrentRecord.Split(new char[] { '|' });
                if (strParts.Length < 18)
                {
                    Log.Warn("Invalid message db line encountered in PullFolderItemsFromDrf, fewer than 18 items:" + strCurrentRecord);
                    continue;
                }

                rsFolderItems.AddNew();
                rsFolderItems.Fields["messageobjectid"].Value = strParts[0];
                rsFolderItems.Fields["mailboxobjectid"].Value = strParts[13];
                if (!String.IsNullOrEmpty(strParts[5]))
                    rsFolderItems.Fields["deleted"].Value = !strParts[5].Equals("0");
                // Dispatch is true only when the field is exactly 0, the reverse of the other
                // three flags, which are true for any value other than 0.
                if (!String.IsNullOrEmpty(strParts[17]))
                    rsFolderItems.Fields["dispatch"].Value = strParts[17].Equals("0");
                if (!String.IsNullOrEmpty(strParts[7]))
                    rsFolderItems.Fields["recent"].Value = !strParts[7].Equals("0");

                if (!String.IsNullOrEmpty(strParts[2]))
                    rsFolderItems.Fields["seen"].Value = !strParts[2].Equals("0");

                rsFolderItems.Update();
            }

            reader.Close();
            rsFolderItems.Close();

            return iCount;
        }

        /// <summary>
        /// Uses sent and read messages to pull out the subscribers we need to create in Connection (will want to remote this later 
        /// when using AD and have a no remove TO list from database option)
        /// </summary>
        private void PullRecipientsFromMessages()
        {
            Log.LogMethodEntry("PullRecipientsFromMessages", this);

            int iRecordCount = 0;

            // Only the three columns that AddSubscriberToDatabase writes and searches are
            // selected.
            rsSubscribers = new Recordset();
            rsSubscribers.CursorLocation = CursorLocationEnum.adUseClient;
            rsSubscribers.Open("SELECT Alias, DisplayName, SMTPAddress FROM Users", _msgDb.MessageDbConnection, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockPessimistic, -1);

            // This local recordset hides the rsMessageParts field. It is opened and closed once
            // per message, so every path through the loop must close it before the next Open.
            Recordset rsMessageParts = new ADODB.Recordset();
            rsMessageParts.CursorLocation = CursorLocationEnum.adUseClient;
            rsMessages = new ADODB.Recordset();
            rsMessages.CursorLocation = CursorLocationEnum.adUseClient;
            rsMessages.Open("SELECT * FROM Messages", _msgDb.MessageDbConnection, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockPessimistic, -1);

            // MoveFirst is skipped on an empty table, where EOF is already true, so the loop never
            // runs.
            if (rsMessages.RecordCount > 0) rsMessages.MoveFirst();
            while (!rsMessages.EOF)
            {
                iRecordCount++;

                // Only the part with sequence number 0 supplies the recipients. Single quotes in
                // the object id are doubled so they cannot end the SQL string literal.
                rsMessageParts.Open("SELECT ArrivalTime,ToAddress, ToAlias, ToDisplayName, FromDisplayName, sequencenumber from MessageParts WHERE MEssageObjectID='" + Convert.ToString(rsMessages.Fields["ObjectID"].Value).Replace("'", "''") + "' AND SequenceNumber = 0", _msgDb.MessageDbConnection, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockReadOnly);

                // handle messages deleted through Connection for which we may not have message parts (since Connection only deletes the main message record)
                if (rsMessageParts.State != (int)ObjectStateEnum.adStateOpen || rsMessageParts.RecordCount < 1)
                {
                    // The message is skipped without recipients, and the cursor is advanced before
                    // continue so the loop does not revisit the same row.
                    Log.Warn("No message parts found in PullRecipientsFromMessages for messageId=" + rsMessages.Fields["ObjectID"].Value, false);
                    rsMessageParts.Close();
                    rsMessages.MoveNext();
                    continue;
                }
                else
                {
                    rsMessageParts.MoveFirst();

                    string strToAlias = rsMessageParts.Fields["ToAlias"].Value;
                    string strToDisplayName = rsMessageParts.Fields["ToDisplayName"].Value;
                    string strToAddress = rsMessageParts.Fields["ToAddress"].Value;
                    rsMessageParts.Close();

                    rsMessages.Fields["ToAlias"].Value = strToAlias;
                    rsMessages.Fields["ToDisplayName"].Value = strToDisplayName;
                    rsMessages.Fields["ToAddress"].Value = strToAddress;
                    rsMessages.Update();
                    // The recipient address is passed as stored in ToAddress, which for several
                    // recipients is the comma-joined list built in AddMessagePartToDatabase.
                    AddSubscriberToDatabase(strToAddress, strToAlias, strToDisplayName);

                    rsMessages.MoveNext();
                }
            }

            rsMessages.Close();
            rsSubscribers.Close();
        }

        /// <summary>
        /// Adds a Users row unless one with the same SMTPAddress already exists, and keeps
        /// lTotalUsers in step. Relies on rsSubscribers being open, as set up by
        /// PullRecipientsFromMessages.
        /// </summary>
        private void AddSubscriberToDatabase(string strSmtpAddress, string strAlias, string strDisplayName)
        {
            Log.LogMethodExit("AddSubscriberToDatabase", "TarExtractionMethods");

            // On an empty recordset there is nothing to search, so the first user is added
            // directly and the counter is reset to 1.
            if (rsSubscribers.RecordCount < 1)
            {
                rsSubscribers.AddNew();
                rsSubscribers.Fields["Alias"].Value = strAlias;
                rsSubscribers.Fields["SMTPAddress"].Value = strSmtpAddress;
                rsSubscribers.Fields["DisplayName"].Value = strDisplayName;
                rsSubscribers.Update();
                lTotalUsers = 1;
            }
            else
            {
                rsSubscribers.MoveFirst();
                // Find starts from the first row and leaves the cursor at EOF when nothing
                // matches, which is the sign that this address is new.
                rsSubscribers.Find("SMTPAddress='" + strSmtpAddress.QuerySafe() + "'", 0, SearchDirectionEnum.adSearchForward, System.Type.Missing);
                if (rsSubscribers.EOF)
                {
                    rsSubscribers.AddNew();
                    rsSubscribers.Fields["Alias"].Value = strAlias;
                    rsSubscribers.Fields["SMTPAddress"].Value = strSmtpAddress;
                    rsSubscribers.Fields["DisplayName"].Value = strDisplayName;
                    rsSubscribers.Update();
                    lTotalUsers++;
                }
            }
        }

        /// <summary>
        /// Takes the relatively common input string from the TO parts of processed messages to return the alias / 
        /// display name and SMTP address broken up properly.
        /// The strings alias name, email address, and display names are populated by reference
        /// </summary>
        /// <param name="strToString"></param>
        /// <param name="strAlias"></param>
        /// <param name="strSMTPAddress"></param>
        /// <param name="strDisplayName"></param>
        /// <returns></returns>
        public bool ParseOutAddressString(string strToString, out string strAlias, out string strDisplayName, out string strSMTPAddress)
        {
            Log.LogMethodEntry("ParseOutAddressString", this);

            // The outputs start as empty strings, so every false return leaves them empty. Callers
            // such as PullMessagesFromDrf test the alias for emptiness rather than the return
            // value.
            strAlias = "";
            strSMTPAddress = "";
            strDisplayName = "";

            // Strings shorter than 5 characters are rejected before any searching.
            if (strToString.Length < 5)
            {
                Program.Log.Error("(error) string passed to ParseOutAddressString is too short:" + strToString);
                return false;
            }

            // strip from smtp email address right before < till first > char
            int iPos = strToString.IndexOf("\" <", StringComparison.CurrentCultureIgnoreCase);
            // Without the quote, space and < sequence, the whole string is taken as the address
            // only if it contains an @ after the first character; otherwise the method returns
            // false.
            if (iPos < 0)
            {
                // check if simply a smtp address ie \smtp:username@domain.com
                if (strToString.IndexOf("@", StringComparison.InvariantCultureIgnoreCase) > 0)
                    strSMTPAddress = strToString;
                else
                {
                    Program.Log.Warn("Invalid to string encountered in ParseOutAddressString:" + strToString);
                    return false;
                }
            }
            else
            {
                // found an indexOf
                iPos += 3;
                // For "Al" <a@b>, the sequence is at 3, so the address starts at 6. The > is found
                // at 9, giving Substring(6, 3) = a@b. If no > follows, the address stays empty and
                // the @ check below returns false.
                int iPosEnd = strToString.IndexOf(">", iPos, StringComparison.InvariantCultureIgnoreCase);
                if (iPosEnd > iPos)
                    strSMTPAddress = strToString.Substring(iPos, (iPosEnd - iPos));
            }

            // assumption is we found smtp address now, so now get alias
            iPos = strSMTPAddress.IndexOf("@", StringComparison.CurrentCultureIgnoreCase);
            // An @ at position 0 or a missing @ means there is no alias, so the method returns
            // false. In the example, @ is at 1, so the alias is a.
            if (iPos < 1)
            {
                Program.Log.Warn("Invalid to string encountered in ParseOutAddressString:" + strToString);
                return false;
            }

            strAlias = strSMTPAddress.Substring(0, iPos);

            // now pull out the display name starting one index further than the first " in the to parameter
            iPos = strToString.IndexOf("\"", 1, StringComparison.InvariantCultureIgnoreCase);
            // Searching from index 1 skips an opening quote at 0. In the example, the closing
            // quote is at 3, so the display name is Substring(1, 2) = Al. Without a quote, the
            // display name stays empty and true is still returned.
            if (iPos >= 2)
            {
                strDisplayName = strToString.Substring(1, (iPos - 1));
            }

            return true;
        }
    }
}

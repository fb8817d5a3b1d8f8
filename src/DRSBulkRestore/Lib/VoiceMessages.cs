/*
 * Reads every message that has a recipient from the message database into a blocking queue of
 * Message objects, then closes the queue for adding, so consumers can drain it and stop once it is
 * empty. The constructor also remembers each message's WAV file name by its ObjectId, and
 * GetWavFileFromMessage uses that name to pull the one file out of the backup TAR on demand.
 * Public counters and the task list let the caller wait for the consumers and compare what was
 * sent with what was queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using ADODB;

namespace DRSBulkRestore.Lib
{
    /**************************************************************************************************/
    /// <summary>One voice message of the backup, queued for restore.</summary>
    public class Message
    {
        public string CxNMessageId;
        public string MessageId;
        public string FromAlias;
        public string FromSmtpAddress;
        public string FromDisplayName;
        public string ToAlias;
        public string ToSmtpAddress;
        public string ToDisplayName;
        public string Subject;
        public string CallerAni;
        public DateTime ArrivalTime;    // UTC
        public bool Read;
        public bool Urgent;
        public bool Private;
        public bool Secure;
        public string PathToWavFile;
    }

    /**************************************************************************************************/
    /// <summary>
    /// Queues every message of the message database that has a recipient, for the restore pods to
    /// send, and counts what they send and fail.
    /// </summary>
    public class VoiceMessages
    {
        private LoggingNlog Log;
        private string _pathToTarFile;
        /// <summary>
        /// Maps ObjectId to the FileName of part 0. It is written only in the constructor and
        /// afterwards only read.
        /// </summary>
        private Dictionary<string, string> _wavFileNames = new Dictionary<string, string>();

        public bool Completed;
        public BlockingCollection<Message> MessagesToProcess = new BlockingCollection<Message>();
        public List<Task> MessageProcessingTasks = new List<Task>();
        public int TotalMessagesQueued;
        public int TotalMessagesSentToServer;
        public int TotalFailedMessages;

        public VoiceMessages(LoggingNlog pLog, MessageDbFunctions pMessageDb, string pPathToTarFile)
        {
            Log = pLog;
            Log.LogMethodEntry("VoiceMessages", this);
            _pathToTarFile = pPathToTarFile;

            // Client-side cursor, so the whole result is read before the loop. The join on
            // SequenceNumber 0 gives one row per message that has a part 0, and a message without
            // one is not queued. IsRead takes FolderItems.seen where a folder item exists and
            // otherwise falls back to the part's Read flag.
            Recordset rsMessages = new Recordset();
            rsMessages.CursorLocation = CursorLocationEnum.adUseClient;
            rsMessages.Open("SELECT m.ObjectId, p.MessageID, m.FromAlias, m.FromAddress, m.FromDisplayName, m.ToAlias, " +
                            "m.ToAddress, m.ToDisplayName, m.Subject, m.CallerANI, p.ArrivalTime, p.FileName, " +
                            "COALESCE((SELECT f.seen FROM FolderItems f WHERE f.messageobjectid = m.ObjectId), p.Read) AS IsRead, " +
                            "m.priorityUrgent, m.sensitivityPrivate, m.IsSecure " +
                            "FROM Messages m JOIN MessageParts p ON p.MessageObjectID = m.ObjectId AND p.SequenceNumber = 0 " +
                            "WHERE m.ToAddress IS NOT NULL", pMessageDb.MessageDbConnection, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockReadOnly);

            // A NULL column becomes an empty string, because Convert.ToString of DBNull gives an
            // empty string.
            string Text(string pName) => Convert.ToString(rsMessages.Fields[pName].Value);
            // NULL counts as false, and any other value goes through Convert.ToBoolean, so 1 gives
            // true and 0 gives false.
            bool Flag(string pName)
            {
                object value = rsMessages.Fields[pName].Value;
                return value != DBNull.Value && Convert.ToBoolean(value);
            }

            for (; !rsMessages.EOF; rsMessages.MoveNext())
            {
                // ArrivalTime must not be NULL, or Convert.ToDateTime throws. ToUniversalTime
                // treats an unspecified kind as local time, so 10:00 read on a UTC+2 machine
                // becomes 08:00.
                Message message = new Message
                {
                    CxNMessageId = Text("ObjectId"),
                    MessageId = Text("MessageID"),
                    FromAlias = Text("FromAlias"),
                    FromSmtpAddress = Text("FromAddress"),
                    FromDisplayName = Text("FromDisplayName"),
                    ToAlias = Text("ToAlias"),
                    ToSmtpAddress = Text("ToAddress"),
                    ToDisplayName = Text("ToDisplayName"),
                    Subject = Text("Subject"),
                    CallerAni = Text("CallerANI"),
                    ArrivalTime = Convert.ToDateTime(rsMessages.Fields["ArrivalTime"].Value).ToUniversalTime(),
                    Read = Flag("IsRead"),
                    Urgent = Flag("priorityUrgent"),
                    Private = Flag("sensitivityPrivate"),
                    Secure = Flag("IsSecure")
                };
                // A repeated ObjectId overwrites the earlier file name, though both messages stay
                // queued.
                _wavFileNames[message.CxNMessageId] = Text("FileName");
                MessagesToProcess.Add(message);
            }
            rsMessages.Close();
            // Counted before any consumer can take from the queue, so this is exactly the number
            // of rows added.
            TotalMessagesQueued = MessagesToProcess.Count;

            // every message is queued now, so the pods end once the queue is empty
            MessagesToProcess.CompleteAdding();
        }

        /*************************************************************************************/
        /// <summary>
        /// Extracts the message's WAV file from the backup TAR into TempTAR beside the program and
        /// returns its path, or an empty string where it cannot be had.
        /// </summary>
        public string GetWavFileFromMessage(string pCxnMessageId)
        {
            Log.LogMethodEntry("GetWavFileFromMessage", this);

            string strWavFileName;
            // An unknown id, or a FileName that was NULL or empty (Text turns NULL into empty),
            // returns an empty string.
            if (!_wavFileNames.TryGetValue(pCxnMessageId, out strWavFileName) || string.IsNullOrEmpty(strWavFileName))
                return "";

            // A new Tar object is made on every call, so each call scans the backup TAR afresh.
            Chilkat.Tar tmpTar = new Chilkat.Tar();
            if (!tmpTar.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
            {
                Log.Error("Failed unlocking TAR component in GetWavFileFromMessage");
                return "";
            }

            string strTarExtractionPath = Path.Combine(Directory.GetParent(Application.ExecutablePath).ToString(), "TempTAR");
            if (!Directory.Exists(strTarExtractionPath)) Directory.CreateDirectory(strTarExtractionPath);
            tmpTar.UntarFromDir = strTarExtractionPath;
            // Drops the archive's folders, so the file lands directly in TempTAR and the path
            // built at the end points to it.
            tmpTar.UntarDiscardPaths = true;
            // The leading wildcard lets the bare file name match an entry stored under a folder
            // inside the archive.
            tmpTar.UntarMatchPattern = "*" + strWavFileName;

            // Untar gives the number of entries extracted, and a value below 1 means nothing was
            // extracted.
            if (tmpTar.Untar(_pathToTarFile) < 1)
            {
                Log.Warn("No " + strWavFileName + " file found in the TAR file for message id=" + pCxnMessageId);
                return "";
            }

            return Path.Combine(strTarExtractionPath, strWavFileName);
        }
    }
}

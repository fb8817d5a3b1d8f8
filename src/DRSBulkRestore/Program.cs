/*
 * Command-line entry point, holding the restore steps that the GUI also calls. Main separates the
 * flags from the two positional arguments. It then runs OpenBackup to build or reuse the message
 * database and parse the TAR into it, connects CxnServer, and calls RestoreMessages.
 * RestoreMessages queues all messages, starts NumberOfPods pods on the shared queue and waits for
 * their tasks. The settings, CxnServer and Log are static, so the GUI sets and reads the same
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cisco.Unity.Connection;
using DRSBulkRestore.Lib;

namespace DRSBulkRestore
{
    /**************************************************************************************************/
    /// <summary>
    /// The command-line restore: DRSBulkRestore.exe backup.tar server [--reuse-mdb] [--pods=N] [--messages-per-session=N]
    /// parses the backup TAR into the message database, then sends every voice message to the server.
    /// </summary>
    public static class Program
    {
        public static LoggingNlog Log = new LoggingNlog();
        public static ConnectionServer CxnServer;
        public static bool SkipParsingTarIntoMdb;
        /// <summary>
        /// Defaults used when no --pods or --messages-per-session flag is given.
        /// </summary>
        public static int NumberOfPods = 4;
        public static int MessagesPerSession = 50;

        /// <summary>Raised with the number of messages still queued, for a window to show.</summary>
        public static event Action<int> QueuedMessagesChanged;

        public static int Main(string[] args)
        {
            List<string> arguments = new List<string>();
            foreach (string strArg in args)
            {
                // Any argument that is not one of the three flags counts as positional, so an
                // unknown flag makes the count wrong and prints usage. The Substring offsets are
                // the lengths of the flag prefixes: 7 for --pods= and 23 for
                // --messages-per-session=, so --pods=8 gives 8.
                if (strArg == "--reuse-mdb") SkipParsingTarIntoMdb = true;
                else if (strArg.StartsWith("--pods=")) NumberOfPods = int.Parse(strArg.Substring(7));
                else if (strArg.StartsWith("--messages-per-session=")) MessagesPerSession = int.Parse(strArg.Substring(23));
                else arguments.Add(strArg);
            }

            if (arguments.Count != 2)
            {
                Console.WriteLine("Usage: DRSBulkRestore.exe <backup.tar> <server> [--reuse-mdb] [--pods=N] [--messages-per-session=N]");
                return 1;
            }

            // Setting e.Cancel keeps the process alive after Ctrl+C, and only the shared flag is
            // raised, for any code that checks it.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                GlobalItems.UserCancelationRequested = true;
                Log.Warn("Cancelation requested - ending the restore");
            };

            try
            {
                MessageDbFunctions msgDb = OpenBackup(arguments[0]);
                CxnServer = new ConnectionServer(arguments[1]);
                VoiceMessages voiceMessages = RestoreMessages(arguments[0], msgDb);
                // Returns 0 when every queued message was sent and 2 when some were not. For
                // example, 48 sent of 50 queued returns 2, and 0 sent of 0 queued returns 0.
                return voiceMessages.TotalMessagesSentToServer == voiceMessages.TotalMessagesQueued ? 0 : 2;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return 1;
            }
        }

        /*************************************************************************************/
        /// <summary>Creates the message database (or reuses it) and parses the backup TAR into it.</summary>
        public static MessageDbFunctions OpenBackup(string pPathToTarFile, FrmSplashScreen pSplashScreen = null)
        {
            Log.LogMethodEntry("OpenBackup", "Program");

            // SkipParsingTarIntoMdb goes in as pUseExisting. When true, the existing
            // MessageDb.sqlite is opened without recreating its schema, and it must already exist.
            MessageDbFunctions msgDb = new MessageDbFunctions(Log, SkipParsingTarIntoMdb);
            TarExtractionMethods tarExtraction = new TarExtractionMethods(Log, pPathToTarFile, msgDb, pSplashScreen);
            // A failed parse becomes an exception, which Main turns into exit code 1 and FrmMain
            // turns into a status line.
            if (!tarExtraction.ParseTarFileForData(msgDb))
                throw new InvalidOperationException("(error) parsing the TAR file into the message database failed");

            Log.Info($"Users found: {tarExtraction.lTotalUsers}, messages: {tarExtraction.lTotalMessages}, message parts: {tarExtraction.lTotalMessageParts}");
            return msgDb;
        }

        /*************************************************************************************/
        /// <summary>Sends every message of the message database to CxnServer through NumberOfPods pods.</summary>
        public static VoiceMessages RestoreMessages(string pPathToTarFile, MessageDbFunctions pMessageDb)
        {
            Log.LogMethodEntry("RestoreMessages", "Program");

            // The constructor has queued every message and closed the queue before any pod exists.
            VoiceMessages voiceMessages = new VoiceMessages(Log, pMessageDb, pPathToTarFile);
            Log.Info($"Restoring {voiceMessages.TotalMessagesQueued} messages to {CxnServer.DatabaseServerIpAddress}...");

            List<VoiceMessageRestorePod> pods = new List<VoiceMessageRestorePod>();
            try
            {
                for (int i = 0; i < NumberOfPods; i++)
                {
                    VoiceMessageRestorePod pod = new VoiceMessageRestorePod(Log, voiceMessages, CxnServer);
                    pods.Add(pod);
                    pod.ProcessMessages();
                }
                // Waits only for the tasks listed at this moment, because ToArray takes a copy of
                // the list.
                Task.WaitAll(voiceMessages.MessageProcessingTasks.ToArray());
            }
            finally
            {
                // Runs even when a pod or WaitAll throws, so Completed is set and every pod
                // created so far is disposed.
                voiceMessages.Completed = true;
                foreach (VoiceMessageRestorePod pod in pods)
                    pod.Dispose();
            }

            Log.Info($"Messages sent: {voiceMessages.TotalMessagesSentToServer} of {voiceMessages.TotalMessagesQueued}, failed: {voiceMessages.TotalFailedMessages}");
            return voiceMessages;
        }

        /*************************************************************************************/
        public static void UpdateUi(int pMessagesQueued)
        {
            // Console only: pToLog false keeps these progress lines out of the log file.
            Log.Info($"    {pMessagesQueued} messages still queued", true, false, ConsoleColor.Cyan);
            // Null on the command line, where nothing subscribes; FrmMain subscribes in its
            // constructor.
            QueuedMessagesChanged?.Invoke(pMessagesQueued);
        }
    }
}

using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Cisco.Utility;

namespace DRSBulkRestore.Lib
{
    /**************************************************************************************************/
    public class User
    {
        public string Alias;
        public string DisplayName;
        public string SmtpAddress;
        public string UserObjectId;
        public string MailboxObjectId;
        public string MailstoreObjectId;

    };

    /**************************************************************************************************/
    public class VoiceMessageRestorePod : IDisposable
    {
        private LoggingNlog Log; 

        private VoiceMessages _voiceMessages;
        private Cisco.Unity.Connection.ConnectionServer _connectionServer;
        private Chilkat.MailMan _mailMan;
        private Chilkat.Mime _mime;
        public string LastError;
        private int _messageSetCount;
        public bool IsIdle;

        /*************************************************************************************/
        public VoiceMessageRestorePod(LoggingNlog pLogger, VoiceMessages pVoiceMessages,
            Cisco.Unity.Connection.ConnectionServer pConnectionServer)
        {
            // All three dependencies are required. The SMTP connection is opened here, so a
            // failure to connect makes construction fail rather than producing an unusable pod.
            if (pLogger == null)
                throw new ArgumentException("NULL Log passed to VoiceMessageRestorePod constructor");

            if (pVoiceMessages == null)
                throw new ArgumentException("NULL VoiceMessages passed to VoiceMessageRestorePod constructor");

            if (pConnectionServer == null)
                throw new ArgumentException("NULL ConnectionServer passed to VoiceMessageRestorePod constructor");


            Log                 = pLogger;
            _voiceMessages      = pVoiceMessages;   
            _connectionServer   = pConnectionServer;

            if (!InitMessageConnection())
                throw new ConfigurationErrorsException("Failed connecting to Unity Connection via SMTP");

            _mime = new Chilkat.Mime();
            if (!_mime.UnlockComponent("CHILKAT-UNLOCK-CODE"))
                throw new ConfigurationErrorsException(
                    "Could not unlock Chilkat Mime instance in VoiceMEssageRestorePd constructor");

            IsIdle = false;
        }


        /*************************************************************************************/
        #region IDisposable Support

        public void Dispose()
        {
            // Disposal failures are swallowed. Dispose is also called from the worker loop on
            // cancellation and must not throw there.
            try
            {
                _mailMan?.Dispose();
                _mime?.Dispose();
            }
            catch { };
        }

        #endregion IDisposable Support

        /*************************************************************************************/
        private bool InitMessageConnection()
        {
            Log.LogMethodEntry("InitMessageConnection", this);

            // Returns success without touching SMTP once all processing is finished, so a reset
            // near the end does not reopen a session that is no longer needed.
            if (_voiceMessages.Completed)
                return true; 

            if (_mailMan == null)
            {
                _mailMan = new Chilkat.MailMan();
                if (!_mailMan.UnlockComponent("CHILKAT-UNLOCK-CODE"))
                {
                    LastError = "(error) SMTP Mail library not registered properly in InitMessageConnection - unable to do message restore.  Try reinstalling COBRAS and trying again.";
                    return false;
                };
            }

            // The SMTP host is the server's database address. Login is not authenticated, and the
            // username and password only fill fields the library expects.
            _mailMan.SmtpHost         = _connectionServer.DatabaseServerIpAddress;
            _mailMan.SmtpAuthMethod   = "NONE";
            _mailMan.SmtpUsername     = "dummy";
            _mailMan.SmtpPassword     = "dummy";
            // Clears the previous session log so that LastErrorText after a failed open reflects
            // only this attempt.
            _mailMan.ClearSmtpSessionLog();
            _mailMan.ConnectTimeout   = 90; // Ninety seconds

            if (!_mailMan.OpenSmtpConnection())
            {
                LastError = "(error) SMTP connection to server failed.  SMTP Session log:" + _mailMan.LastErrorText;
                return false;
            }
            
            // spin it down if the processing is already completed
            if (_voiceMessages.Completed)
                return true; 

        
            if(!_mailMan.VerifySmtpLogin())
            {
                LastError = "(error) SMTP connection to server failed to open.  SMTP Session log:" + _mailMan.LastErrorText;
                return false;
            }

            // We just did a reset of the SMTP connection so we better zero out the local keeper of
            // messages AND make sure to do the next one on time.
            _messageSetCount = 0;   
            return true;
        }

        /*************************************************************************************/
        private void ForceResetOfSmtpConnection()
        {
            Log.LogMethodEntry("ForceResetOfSmtpConnection", this);
             
            // Resets the SMTP session before closing it. The short sleep gives the server a moment
            // before InitMessageConnection reopens the connection and zeroes _messageSetCount.
            _mailMan.SmtpReset();
            _mailMan.CloseSmtpConnection();

            Thread.Sleep(40);   // wait a moment...

            if (InitMessageConnection())
                Log.Info("    SMTP Connection established"); 
            else 
                Log.Warn("(warning)SMTP Connection could not be reestablished in ForceResetOfSmtpConnection");
        }


        /*************************************************************************************/
        public void ProcessMessages()
        {
             // Runs the queue loop on a background task and records it in MessageProcessingTasks
             // so the owner can wait for all pods to finish.
             Task task = Task.Factory.StartNew(ProcessMessagesBackground);
            _voiceMessages.MessageProcessingTasks.Add(task);
        }


        /*************************************************************************************/
        private void ProcessMessagesBackground()
        {
            try
            {
            
                // Process the messages while there are no cancelations and there are messages in the Queue
                while(_voiceMessages.MessagesToProcess.Count > 0 || !_voiceMessages.MessagesToProcess.IsAddingCompleted)
                {
                    if ( GlobalItems.UserCancelationRequested ) 
                    {
                        Dispose();
                        break;
                    }
                
                    // This tries to get an item from the queue immediatly or waits 100 ms.  If this times out we
                    // show that we are idle and then try again on the next iteration...
                    Message vm;
                    // Waits up to 100 ms for a message. IsIdle lets a caller tell a waiting pod
                    // from a busy one.
                    if (!_voiceMessages.MessagesToProcess.TryTake(out vm, 100))
                    {
                        IsIdle = true; 
                    }
                    else
                    {
                        IsIdle = false;

                        // The WAV file is deleted only after a successful send, so a failed
                        // message keeps its recording on disk.
                        if (!ConstructEmlFileAndSendMessage(vm))
                            Log.Error($@"Failed sending message to: {vm.ToAlias}, from: {vm.FromAlias} arrival time=[{vm.ArrivalTime}], subject=[{vm.Subject}]");
                        else
                            System.IO.File.Delete(vm.PathToWavFile);

                        Program.UpdateUi(_voiceMessages.MessagesToProcess.Count);
                    }

                    // Paces sends with a fixed pause after every iteration, including idle ones.
                    System.Threading.Thread.Sleep(150);
                }
                
                // At the end of processing we show that we are idle
                IsIdle = true;
                return;
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine(ex);
                Log.Info("    Mailbox queue processing is complete");
                return;
            }
            catch (Exception e)
            {
                Log.Error("(error) in ProcessMessagesBackground:" + e);
                return;
            }
        }


        /*************************************************************************************/
        private bool ConstructEmlFileAndSendMessage(Message pMessage)
        {
            Log.LogMethodEntry("ConstructEmlFileAndSendMessage", "VoiceMessages");
             
            // first, get the WAV file from the Informix database and save it for use later
            string wavFilePath = _voiceMessages.GetWavFileFromMessage(pMessage.CxNMessageId);
            if (string.IsNullOrEmpty(wavFilePath) ||
                !System.IO.File.Exists(wavFilePath))
            {
                Log.Warn("Failed to get wav recording for message id= " + pMessage.CxNMessageId);
                return false;
            }

            pMessage.PathToWavFile = wavFilePath;

            // Uses a local Mime instance rather than _mime, and disposes it once its text has been
            // copied into the email.
            Chilkat.Mime mime = new Chilkat.Mime();
            bool iSuccess = mime.UnlockComponent("CHILKAT-UNLOCK-CODE");
            if (iSuccess != true)
            {
                Log.Error("(error) unlocking the Chilkat MIME library in ConstructEmlFile on VoiceMessages.cs:" + mime.LastErrorText, true);
                mime.Dispose();
                return false;
            }

            Chilkat.Email emailOut = new Chilkat.Email();

            // Now get the MIME back and create the .eml file
            if (string.IsNullOrEmpty(pMessage.PathToWavFile) || 
                !System.IO.File.Exists(pMessage.PathToWavFile))
            {
                Log.Error("(error) Path to wav file not valid in ConstructEmlFile on VoiceMessage.cs:" + pMessage.PathToWavFile, true);
                mime.Dispose();
                emailOut.Dispose();
                return false;
            }


            bool success = mime.SetBodyFromFile(pMessage.PathToWavFile);
            if (success == false)
            {
                Log.Error("(error) constructing eml file in ConstructEmlFile on VoiceMessage.cs:" + mime.LastErrorText, true);
                mime.Dispose();
                emailOut.Dispose();
                return false;
            }

            // Remove the filename and disposition as this ends up put into the X-Name and X-Disposition message headers which Unity rejects
            mime.Disposition = "";
            mime.Filename = "";

            string mimeText = mime.GetMime();
            mime.Dispose();
            success = emailOut.SetFromMimeText(mimeText);
            if (success == false)
            {
                Log.Error("(error) loading email from MIME text in ConstructEmlFile on VoiceMessages.cs:" + emailOut.LastErrorText, true);
                emailOut.Dispose();
                return false;
            }

          
            Log.Debug("Fetching read status of messageid: " + pMessage.CxNMessageId);

            // Add in all the header fields for Unity to parse into the database properly
            if (pMessage.Secure)
                emailOut.AddHeaderField("X-CiscoUnity-Secure", "1");
            else
                emailOut.RemoveHeaderField("X-CiscoUnity-Secure");


            // These headers carry read state, urgency and privacy for the server to store with the
            // message.
            emailOut.AddHeaderField("X-CiscoUnity-Status", pMessage.Read ? "READ" : "NEW");

            emailOut.AddHeaderField("Importance", pMessage.Urgent ? "High" : "Normal");
            emailOut.AddHeaderField("Sensitivity", pMessage.Private ? "Private" : "None");

            
            // If there is no "From" address then we set it from the local server info for this connection
            string unityAddress = "unityconnection@" + Program.CxnServer.PrimaryLocationDomainName;
            emailOut.From = !string.IsNullOrEmpty(pMessage.FromSmtpAddress) ? pMessage.FromSmtpAddress : unityAddress.Trim();
            // QuerySafe is applied to display names only; the addresses are used as they are.
            emailOut.FromName = !string.IsNullOrEmpty(pMessage.FromDisplayName) ? pMessage.FromDisplayName.QuerySafe() : "";

            emailOut.AddHeaderField("X-CiscoUnity-CallerANI", pMessage.CallerAni);
            emailOut.AddHeaderField("X-CiscoUnity-MessageType", "Voice");

            string messageDate = ConstructRegionIndependantMessageDate(pMessage.ArrivalTime);    // must be in UTC  / gmt
            emailOut.AddHeaderField("Date", messageDate);

            emailOut.Subject = pMessage.Subject;
            emailOut.AddTo(pMessage.ToDisplayName.QuerySafe(), pMessage.ToSmtpAddress);


            // Message ID's start in 8.6.-0 going forward only (verified in Interop Lab 8/25/2018 against 12.5(1) SU1)
            _mailMan.AutoGenMessageId = true; // default to true then clear it later if so and add it to the restore
            if (!string.IsNullOrEmpty(pMessage.MessageId) && _connectionServer.IsConnectionVersionAtLeast(8, 6, 0, 50, 0)) 
            {
                _mailMan.AutoGenMessageId = false;
                emailOut.AddHeaderField("Message-ID", pMessage.MessageId);
                emailOut.AddHeaderField("x-CiscoUnity-DbMessageId", pMessage.CxNMessageId);
            }
            
            Log.Info("    Sending message ID " + pMessage.CxNMessageId + 
                     " to addr: " + pMessage.ToSmtpAddress + " to Connection..."); 
            bool wasSent = SendMailToConnectionServer(emailOut, pMessage.CxNMessageId);
            emailOut.Dispose();
            return wasSent;
        }


        /*************************************************************************************/
        bool SendMailToConnectionServer(Chilkat.Email pEmail, string pCxnMessageId)
        {
            Log.LogMethodEntry("SendMailToConnectionServer", "VoiceMessages");
             
            // Checks the session before each send and reopens it when it is no longer active. A
            // successful reopen zeroes the per-session count.
            if (!_mailMan.VerifySmtpLogin())
            {
                Log.Info("(information) SMTP connection to Unity not active, attempting to reestablish");
                if (!InitMessageConnection())
                {
                    if ( GlobalItems.UserCancelationRequested )
                        return false; 

                    LastError = "(error) could not reestablish SMTP connection to Unity";
                    Log.Error(LastError);
                    return false;
                }

                Log.Info("    SMTP connection reestablished");
            }

            bool wasSuccess;
            // Counts sends in this session. When the count passes Program.MessagesPerSession, the
            // connection is reset before this send. For example, with a limit of 50, the 51st
            // message triggers the reset, so each session carries at most 50 messages. After the
            // reset the count is zeroed, and this send is not counted in the new session.
            _messageSetCount++;  // keep track of how many messages are being sent out

            if ( _messageSetCount > Program.MessagesPerSession ) // If we have sent to many messages then reset the SMTP connection
            {
                Log.Info("    *** Resetting SMTP connection ***");

                Stopwatch sw = new Stopwatch();
                sw.Start();
                ForceResetOfSmtpConnection();
                sw.Stop();
                Log.Info($"SMTP Reset took {sw.ElapsedMilliseconds} milliseconds");
                _messageSetCount = 0;  // reset the messages sent so far in this batch to zero

            }

            _mailMan.ClearSmtpSessionLog();
            wasSuccess = _mailMan.SendEmail(pEmail);
            if (wasSuccess)
            {
                Log.Info("        Message sent for messageid=" + pCxnMessageId);
                Interlocked.Increment(ref _voiceMessages.TotalMessagesSentToServer);
            }
            else
            {
                // When the user has cancelled, a failed send returns without being counted in
                // TotalFailedMessages, since the failure may come from the connection being torn
                // down.
                if (GlobalItems.UserCancelationRequested )
                    return false; 

                LastError = "(error) [FAILED MESSAGE] sending message to Connection:" + _mailMan.LastErrorText;
                Log.Error(LastError);
                Interlocked.Increment(ref _voiceMessages.TotalFailedMessages);
            }

            return wasSuccess;
        }


        /*************************************************************************************/
        /* To fix dates on vpim and amis messages -- if a user is EMEA or Japan then date of the 
         * message headers were not being intepreted properly on Connection servers.
         *
         *  This changes the .NET representation to the format that Unity uses... which is independant
         *  of the local time where the server is as it uses UTC timestamping for all database/message
         *  attributes/ etc.
         */
        private string ConstructRegionIndependantMessageDate(DateTime pDate)
        {
            string monthName = GetMonthNameForDate(pDate);
            // Formats the arrival time as day, month token, year and time, then swaps in the month
            // abbreviation. The "$$$$" placeholder keeps the month out of the culture-dependent
            // format string, so the name is never localized. For 5 March 2019 14:07:09 the result
            // is "05 Mar 2019 14:07:09.0000  UT". The value is written as given, with no
            // conversion, so callers must pass a time that is already UTC.
            return (pDate.ToString("dd $$$$ yyyy HH:mm:ss.0000") + "  UT").Replace("$$$$", monthName);
        }


        /******************************************************************************************/
        /* Validated that even Japanese systems expect English month names -- use the universal one
         * rather than presuming to use a local one.  */
        private string GetMonthNameForDate(DateTime pDate)
        {
            string month;

            // Maps month 1-12 to a fixed English abbreviation regardless of the current culture.
            // DateTime.Month is always 1-12, so the default branch can only be reached if this
            // switch is changed.
            switch (pDate.Month)
            {
                case 1:
                    month = "Jan";
                    break;
                case 2:
                    month = "Feb";
                    break;
                case 3:
                    month = "Mar";
                    break;
                case 4:
                    month = "Apr";
                    break;
                case 5:
                    month = "May";
                    break;
                case 6:
                    month = "Jun";
                    break;
                case 7:
                    month = "Jul";
                    break;
                case 8:
                    month = "Aug";
                    break;
                case 9:
                    month = "Sep";
                    break;
                case 10:
                    month = "Oct";
                    break;
                case 11:
                    month = "Nov";
                    break;
                case 12:
                    month = "Dec";
                    break;
                default:
                    if (Debugger.IsAttached)
                        Debugger.Break();
                    month = "ERROR";
                    break;
            }

            return month;
        }
    }


}

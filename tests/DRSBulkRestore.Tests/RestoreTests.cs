using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DRSBulkRestore.Lib;
using MimeKit;
using Xunit;

namespace DRSBulkRestore.Tests
{
    public class RestoreTests : TestBackup
    {
        /// <summary>The target server's SMTP stand-in: Debian's aiosmtpd with its Mailbox handler, on port 25 of pAddress.</summary>
        private sealed class SmtpServer : IDisposable
        {
            private readonly string _maildir;
            private readonly Process _process;

            public SmtpServer(string pAddress, string pMaildir)
            {
                _maildir = pMaildir;
                // -l sets the listen address and port 25; the Mailbox handler stores each message
                // it receives in a maildir at _maildir.
                _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                    $"-m aiosmtpd -n -l {pAddress}:25 -c aiosmtpd.handlers.Mailbox {_maildir}") { UseShellExecute = false });
                // Waits at most about 10 seconds (100 tries of 100 ms) until the maildir exists
                // and a TCP connection to port 25 succeeds, so no test sends before the server is
                // ready.
                for (int i = 0; !Directory.Exists(_maildir) || !CanConnect(pAddress); i++)
                {
                    Assert.True(i < 100, "aiosmtpd did not start");
                    Thread.Sleep(100);
                }
            }

            private static bool CanConnect(string pAddress)
            {
                // The probe connection is closed at once; only whether it opened counts.
                try { using (new TcpClient(pAddress, 25)) return true; }
                catch (SocketException) { return false; }
            }

            /// <summary>
            /// Each file in the maildir's new folder is one received message, sorted by Subject so
            /// that tests compare in a fixed order whatever order delivery took.
            /// </summary>
            public MimeMessage[] Received => Directory.GetFiles(Path.Combine(_maildir, "new"))
                .Select(f => MimeMessage.Load(f)).OrderBy(m => m.Subject).ToArray();

            public void Dispose()
            {
                _process.Kill();
                // Waiting for the exit ensures that the process is gone before the test ends.
                _process.WaitForExit();
            }
        }

        [Fact]
        public void RestoresEveryMessageWithItsWavAndHeaders()
        {
            string strTarPath = CreateBackup();
            CreateInformixDatabases();
            using (SmtpServer smtpServer = new SmtpServer("127.0.0.2", Path.Combine(Folder, "maildir")))
            {
                Assert.Equal(0, Program.Main(new[] { strTarPath, "127.0.0.2" }));

                MimeMessage[] received = smtpServer.Received;
                Assert.Equal(new[] { "First", "Second", "Third" }, received.Select(m => m.Subject));
                Assert.Equal(new[] { "bob@example.com", "bob@example.com", "dave@example.com" }, received.Select(m => m.To.Mailboxes.Single().Address));

                MimeMessage second = received[1];
                Assert.Equal("\"Carol Cole\" <carol@example.com>", second.From.ToString());
                using (MemoryStream wav = new MemoryStream())
                {
                    ((MimePart)second.Body).Content.DecodeTo(wav);
                    Assert.Equal("RIFF-WAVE-msg-2", Encoding.ASCII.GetString(wav.ToArray()));
                }
                string[] headers = { "Date", "X-CiscoUnity-Status", "Importance", "Sensitivity", "X-CiscoUnity-CallerANI",
                                     "X-CiscoUnity-MessageType", "Message-ID", "x-CiscoUnity-DbMessageId" };
                // msg-2 is stored with Read false, urgent and private, which gives NEW, High and
                // Private. msg-1, checked below, gives READ, Normal and None. The Message-ID is
                // the one in the backup, and x-CiscoUnity-DbMessageId carries the message's object
                // id.
                Assert.Equal(new[] { "05 Mar 2019 14:07:09.0000  UT", "NEW", "High", "Private", "5551234", "Voice", "<msg-2@example.com>", "msg-2" },
                    headers.Select(h => second.Headers[h]));
                // Exactly one Message-ID field, so the ID from the backup is not sent twice.
                Assert.Single(second.Headers, h => h.Field == "Message-ID");
                Assert.Equal(new[] { "READ", "Normal", "None" }, new[] { "X-CiscoUnity-Status", "Importance", "Sensitivity" }.Select(h => received[0].Headers[h]));
            }
        }

        [Fact]
        public void ResetsTheSmtpSessionOnceMoreThanMessagesPerSessionWentThroughIt()
        {
            string strTarPath = CreateBackup();
            CreateInformixDatabases();
            using (SmtpServer smtpServer = new SmtpServer("127.0.0.3", Path.Combine(Folder, "maildir")))
            {
                Assert.Equal(0, Program.Main(new[] { strTarPath, "127.0.0.3", "--pods=1", "--messages-per-session=1" }));

                // the 2nd message passes the limit of 1 and opens a new session, which the 3rd shares
                Assert.Equal(3, smtpServer.Received.Length);
                // aiosmtpd adds X-Peer with the client's address and port, so two distinct values
                // mean two separate SMTP connections.
                Assert.Equal(2, smtpServer.Received.Select(m => m.Headers["X-Peer"]).Distinct().Count());
            }
        }

        [Fact]
        public void AMessageWithoutItsWavFileIsNotSentAndTheTotalsSaySo()
        {
            // The backup is built without msg-3's WAV file.
            string strTarPath = CreateBackup("msg-3.wav");
            CreateInformixDatabases();
            using (SmtpServer smtpServer = new SmtpServer("127.0.0.4", Path.Combine(Folder, "maildir")))
            {
                MessageDbFunctions msgDb = Program.OpenBackup(strTarPath);
                Program.CxnServer = new Cisco.Unity.Connection.ConnectionServer("127.0.0.4");
                // RestoreMessages is called directly so that the totals it returns can be read.
                VoiceMessages voiceMessages = Program.RestoreMessages(strTarPath, msgDb);

                Assert.Equal(new[] { "First", "Second" }, smtpServer.Received.Select(m => m.Subject));
                // All three are queued but only two reach the server.
                Assert.Equal(new[] { 3, 2 }, new[] { voiceMessages.TotalMessagesQueued, voiceMessages.TotalMessagesSentToServer });
                // A run that sends only part of the messages exits with 2, unlike the 0 of a full
                // run.
                Assert.Equal(2, Program.Main(new[] { strTarPath, "127.0.0.4" }));
            }
        }

        [Fact]
        public void AfterCancelationNoMessageIsSent()
        {
            string strTarPath = CreateBackup();
            CreateInformixDatabases();
            using (SmtpServer smtpServer = new SmtpServer("127.0.0.5", Path.Combine(Folder, "maildir")))
            {
                MessageDbFunctions msgDb = Program.OpenBackup(strTarPath);
                Program.CxnServer = new Cisco.Unity.Connection.ConnectionServer("127.0.0.5");
                // The flag is set before the restore starts.
                GlobalItems.UserCancelationRequested = true;

                VoiceMessages voiceMessages = Program.RestoreMessages(strTarPath, msgDb);
                // All three messages are still waiting to be processed and none is sent.
                Assert.Equal(new[] { 0, 3 }, new[] { voiceMessages.TotalMessagesSentToServer, voiceMessages.MessagesToProcess.Count });
                Assert.Empty(smtpServer.Received);
            }
        }

        [Fact]
        public void WithNoSmtpServerListeningThePodCannotBeMade()
        {
            string strTarPath = CreateBackup();
            CreateInformixDatabases();
            VoiceMessages voiceMessages = new VoiceMessages(Program.Log, Program.OpenBackup(strTarPath), strTarPath);

            System.Configuration.ConfigurationErrorsException ex = Assert.Throws<System.Configuration.ConfigurationErrorsException>(() =>
                new VoiceMessageRestorePod(Program.Log, voiceMessages, new Cisco.Unity.Connection.ConnectionServer("127.0.0.9")));
            Assert.Equal("Failed connecting to Unity Connection via SMTP", ex.Message);
        }
    }
}

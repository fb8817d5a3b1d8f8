// Stand-in for the Chilkat .NET library (Tar, Email, Mime, MailMan), which no registry here serves.
// Only the members the tool calls, handing the work on to SharpZipLib (TAR), MimeKit (MIME, e-mail)
// and MailKit (SMTP). The licence check stays in force: UnlockComponent refuses every code, and
// nothing works without it; only a test's own call may switch AcceptsUnlockForTests on.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Tar;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace Chilkat
{
    /**************************************************************************************************/
    public abstract class ChilkatComponent : IDisposable
    {
        internal static bool AcceptsUnlockForTests;

        public string LastErrorText = "";

        /// <summary>
        /// The code passed in is never read: the result rests only on AcceptsUnlockForTests, unlike
        /// Chilkat, whose UnlockComponent checks the code it is given.
        /// </summary>
        public bool UnlockComponent(string pUnlockCode)
        {
            return IsUnlocked();
        }

        protected bool IsUnlocked()
        {
            if (!AcceptsUnlockForTests)
                LastErrorText = "Chilkat stand-in: the unlock code is not valid; this stand-in accepts no code.";
            return AcceptsUnlockForTests;
        }

        public virtual void Dispose() { }
    }

    /**************************************************************************************************/
    public class Tar : ChilkatComponent
    {
        public string UntarFromDir = ".";
        public bool UntarDiscardPaths;
        public string UntarMatchPattern = "*";

        public bool VerifyTar(string pTarPath)
        {
            if (!IsUnlocked()) return false;
            try
            {
                using (TarInputStream tarIn = new TarInputStream(File.OpenRead(pTarPath), Encoding.UTF8))
                    return tarIn.GetNextEntry() != null;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        /// <summary>Extracts the entries matching UntarMatchPattern and returns how many, or -1 on failure.</summary>
        public int Untar(string pTarPath)
        {
            if (!IsUnlocked()) return -1;
            Regex pattern = new Regex("^" + Regex.Escape(UntarMatchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            int iCount = 0;
            try
            {
                using (TarInputStream tarIn = new TarInputStream(File.OpenRead(pTarPath), Encoding.UTF8))
                {
                    TarEntry entry;
                    while ((entry = tarIn.GetNextEntry()) != null)
                    {
                        if (entry.IsDirectory || !pattern.IsMatch(entry.Name)) continue;
                        string strTarget = Path.Combine(UntarFromDir, UntarDiscardPaths ? Path.GetFileName(entry.Name) : entry.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strTarget)));
                        using (FileStream outFile = File.Create(strTarget))
                            tarIn.CopyEntryContents(outFile);
                        iCount++;
                    }
                }
                return iCount;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return -1;
            }
        }
    }

    /**************************************************************************************************/
    public class Mime : ChilkatComponent
    {
        private MimePart _part;

        public bool SetBodyFromFile(string pPath)
        {
            try
            {
                _part = new MimePart(MimeTypes.GetMimeType(pPath))
                {
                    Content = new MimeContent(new MemoryStream(File.ReadAllBytes(pPath))),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    FileName = Path.GetFileName(pPath)
                };
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public string Disposition
        {
            set { _part.ContentDisposition = string.IsNullOrEmpty(value) ? null : new ContentDisposition(value); }
        }

        public string Filename
        {
            set { _part.FileName = string.IsNullOrEmpty(value) ? null : value; }
        }

        public string GetMime()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                _part.WriteTo(stream);
                return Encoding.ASCII.GetString(stream.ToArray());
            }
        }
    }

    /**************************************************************************************************/
    public class Email : ChilkatComponent
    {
        internal MimeMessage Message = new MimeMessage();

        public bool LoadEml(string pPath)
        {
            return Load(File.ReadAllBytes(pPath));
        }

        public bool SetFromMimeText(string pMimeText)
        {
            return Load(Encoding.UTF8.GetBytes(pMimeText));
        }

        private bool Load(byte[] pBytes)
        {
            try
            {
                Message = MimeMessage.Load(new MemoryStream(pBytes));
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public string GetHeaderField(string pName)
        {
            return Message.Headers[pName];
        }

        /// <summary>Replaces the field where it is already there, else adds it.</summary>
        public void AddHeaderField(string pName, string pValue)
        {
            Message.Headers[pName] = pValue;
        }

        public void RemoveHeaderField(string pName)
        {
            Message.Headers.RemoveAll(pName);
        }

        private MailboxAddress FromMailbox => Message.From.Mailboxes.FirstOrDefault();

        public string FromAddress => FromMailbox?.Address ?? "";

        public string From
        {
            set { SetFrom(FromName, value); }
        }

        public string FromName
        {
            get { return FromMailbox?.Name ?? ""; }
            set { SetFrom(value, FromAddress); }
        }

        private void SetFrom(string pName, string pAddress)
        {
            Message.From.Clear();
            Message.From.Add(new MailboxAddress(pName, pAddress));
        }

        public DateTime LocalDate => Message.Date.LocalDateTime;

        public string Subject
        {
            get { return Message.Subject; }
            set { Message.Subject = value; }
        }

        public void AddTo(string pName, string pAddress)
        {
            Message.To.Add(new MailboxAddress(pName, pAddress));
        }
    }

    /**************************************************************************************************/
    public class MailMan : ChilkatComponent
    {
        /// <summary>MailKit's client, with the RSET command that it keeps protected.</summary>
        private class ResettableSmtpClient : SmtpClient
        {
            public void Reset() => SendCommand("RSET", CancellationToken.None);
        }

        private ResettableSmtpClient _client = new ResettableSmtpClient();

        public string SmtpHost;
        public int SmtpPort = 25;
        public string SmtpAuthMethod;
        public string SmtpUsername;
        public string SmtpPassword;
        public int ConnectTimeout = 30;
        public bool AutoGenMessageId = true;

        /// <summary>
        /// In this stub the call empties LastErrorText, because there is no session log to clear,
        /// unlike Chilkat, where it clears the SmtpSessionLog property.
        /// </summary>
        public void ClearSmtpSessionLog()
        {
            LastErrorText = "";
        }

        public bool OpenSmtpConnection()
        {
            return IsUnlocked() && Try(() =>
            {
                if (_client.IsConnected) return;
                _client.Timeout = ConnectTimeout * 1000;
                _client.Connect(SmtpHost, SmtpPort, SecureSocketOptions.None);
                if (!string.Equals(SmtpAuthMethod, "NONE", StringComparison.OrdinalIgnoreCase))
                    _client.Authenticate(SmtpUsername, SmtpPassword);
            });
        }

        /// <summary>
        /// Here the result is false unless a connection is already open, and the check is only a
        /// NOOP over it, unlike Chilkat, whose VerifySmtpLogin connects and logs in by itself.
        /// </summary>
        public bool VerifySmtpLogin()
        {
            return _client.IsConnected && Try(() => _client.NoOp());
        }

        public bool SmtpReset()
        {
            return Try(() => _client.Reset());
        }

        public bool CloseSmtpConnection()
        {
            return Try(() => _client.Disconnect(true));
        }

        public bool SendEmail(Email pEmail)
        {
            if (!OpenSmtpConnection()) return false;
            return Try(() =>
            {
                if (AutoGenMessageId)
                    pEmail.Message.MessageId = MimeUtils.GenerateMessageId();
                _client.Send(pEmail.Message);
            });
        }

        private bool Try(Action pAction)
        {
            try
            {
                pAction();
                return true;
            }
            catch (Exception ex)
            {
                // Messages are appended, so LastErrorText grows across calls until
                // ClearSmtpSessionLog empties it, unlike Chilkat, which sets LastErrorText afresh
                // for each method call.
                LastErrorText += ex.Message;
                return false;
            }
        }

        public override void Dispose()
        {
            _client.Dispose();
        }
    }
}

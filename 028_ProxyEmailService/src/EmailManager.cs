/*
 * Carries one email, as deserialized from a Service Bus message, and sends it over SMTP. The
 * caller fills the properties, and the setters for Subject, HtmlText and PlainText strip control
 * characters as values arrive. SendAsync then reads EmailConfiguration and builds a MailMessage
 * whose subject and bodies pass through ProxyServiceHelpers.DecryptString. It delivers the message
 * with an SmtpClient whose server, port, SSL and credentials all come from that configuration.
 * SMTP, address and file errors propagate out of SendAsync, and the service uses them to decide
 * between retrying and dead-lettering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Threading.Tasks;
using log4net;
using MeldaRix.Libraries.StorageCenter;

namespace ProxyEmailService
{
    [Serializable]
    internal class EmailManager
    {
        #region Fields

        [NonSerialized]
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(EmailManager));

        protected IntPtr token;

        private string _To = null;
        private string _CC = null;
        private string _BCC = null;
        private string _FromName = null;
        private string _FromEmail = null;
        private string _ReplyTo = null;
        private string _Subject = null;
        private string _HtmlText = null;
        private string _PlainText = null;
        private bool _IsImportant = false;
        private bool _ReadReceipt = false;
        private string _EventID = null;
        private string _AccountID = null;
        private string[] _AttachmentPaths = null;
        private Dictionary<string, byte[]> _Attachments = null;
        private string _SenderID = null;
        private string _RecipientID = null;

        private string _SMTPHost = null;
        private string _SMTPSenderEmail = null;
        private string _SMTPUsername = null;
        private string _SMTPPassword = null;
        private int _SMTPPort;
        private string _SMTPAuthMethod;
        private bool _SMTPssl = false;
        private string _AuthenticationID = null;

        /// <summary>
        /// Backs the Log property, which copies this list into a new string array on every read.
        /// </summary>
        private ArrayList _Log = new ArrayList();

        public string LastChilkatError = "";

        #endregion

        #region Constructors

        public EmailManager()
        {
        }

        #endregion

        #region Properties
        public string To { get { return _To; } set { _To = value; } }
        public string CC { get { return _CC; } set { _CC = value; } }
        public string BCC { get { return _BCC; } set { _BCC = value; } }
        public string FromName { get { return _FromName; } set { _FromName = value; } }
        public string FromEmail { get { return _FromEmail; } set { _FromEmail = value; } }
        public string ReplyTo { get { return _ReplyTo; } set { _ReplyTo = value; } }
        /// <summary>
        /// Subject drops every control character, CR and LF included, so it stays on one line; the
        /// two body setters keep CR and LF. A null value is stored as is because
        /// RemoveControlCharacters cannot take null.
        /// </summary>
        public string Subject { get { return _Subject; } set { if (value != null) { value = RemoveControlCharacters(value, false); } _Subject = value; } }
        public string HtmlText { get { return _HtmlText; } set { if (value != null) value = RemoveControlCharacters(value, true); _HtmlText = value; } }
        public string PlainText { get { return _PlainText; } set { if (value != null) { value = RemoveControlCharacters(value, true); } _PlainText = value; } }
        public bool IsImportant { get { return _IsImportant; } set { _IsImportant = value; } }
        public bool ReadReceipt { get { return _ReadReceipt; } set { _ReadReceipt = value; } }

        public string EventID { get { return _EventID; } set { _EventID = value; } }
        public string AccountID { get { return _AccountID; } set { _AccountID = value; } }

        public string[] AttachmentPaths { get { return _AttachmentPaths; } set { _AttachmentPaths = value; } }
        public Dictionary<string, byte[]> Attachments { get { return _Attachments; } set { _Attachments = value; } }

        public string SenderID { get { return _SenderID; } set { _SenderID = value; } }
        public string RecipientID { get { return _RecipientID; } set { _RecipientID = value; } }

        public string SMTPHost { get { return _SMTPHost; } set { _SMTPHost = value; } }
        public string SMTPSenderEmail { get { return _SMTPSenderEmail; } set { _SMTPSenderEmail = value; } }
        public string SMTPUsername { get { return _SMTPUsername; } set { _SMTPUsername = value; } }
        public string SMTPPassword { get { return _SMTPPassword; } set { _SMTPPassword = value; } }
        public int SMTPPort { get { return _SMTPPort; } set { _SMTPPort = value; } }
        public string SMTPAuthMethod { get { return _SMTPAuthMethod; } set { _SMTPAuthMethod = value; } }
        public bool SMTPssl { get { return _SMTPssl; } set { _SMTPssl = value; } }
        public string AuthenticationID { get { return _AuthenticationID; } set { _AuthenticationID = value; } }

        public bool Success { get; protected set; } = false;
        public int ResultCode { get; protected set; }
        public string SystemMessage { get; protected set; } = null;
        public string[] Log { get { return (string[]) _Log.ToArray(typeof(string)); } }
        #endregion

        public async Task SendAsync()
        {
            Logger.Debug("EmailManager.SendAsync() entry");

            // The configuration is fetched again for every message, so a change on the config
            // server applies to the next send without a restart.
            EmailConfiguration config = EmailConfiguration.Get();
            Logger.DebugFormat("EmailManager.SendAsync() {0}", config);

            using (MailMessage message = new MailMessage())
            {
                // When the caller's FromEmail differs case-insensitively from SMTPSenderEmail, the
                // latter goes into a Sender header. FromEmail is compared without a null check, so
                // it must be set. The From address itself is the configured FromEmailAddress when
                // one exists, else FromEmail with FromName.
                if (!FromEmail.Equals(SMTPSenderEmail, StringComparison.InvariantCultureIgnoreCase))
                {
                    message.Headers.Add("Sender", SMTPSenderEmail);
                }

                // Set up recipients
                foreach (string recipient in To.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    message.To.Add(recipient.Trim());
                }

                // Set up who the message is coming from
                message.From = string.IsNullOrWhiteSpace(config.FromEmailAddress)
                                   ? new MailAddress(FromEmail, FromName)
                                   : new MailAddress(config.FromEmailAddress);

                // Add a replyTo
                if (!string.IsNullOrWhiteSpace(ReplyTo))
                {
                    message.ReplyToList.Add(ReplyTo);
                }

                // Default to not HTML email
                message.IsBodyHtml = false;

                // Set up the body of the email message to contain html
                if (!string.IsNullOrWhiteSpace(HtmlText))
                {
                    // If email body is HTML then we set this to true
                    message.IsBodyHtml = true;

                    // A non-blank HtmlText marks the message as HTML and is decrypted into a
                    // text/html alternate view. Body is never set, so the content lives only in
                    // the alternate views.
                    AlternateView alternateHTMLView = AlternateView.CreateAlternateViewFromString(ProxyServiceHelpers.DecryptString(HtmlText), new ContentType("text/html"));
                    message.AlternateViews.Add(alternateHTMLView);
                }

                if (!string.IsNullOrWhiteSpace(PlainText))
                {
                    // After decryption, the plain-text view turns the dashed rule markup and both
                    // <br> spellings into CRLF line breaks; other tags stay in the text. When both
                    // bodies are present, the HTML view is added first and the plain view second.
                    AlternateView alternatePlainTextView = AlternateView.CreateAlternateViewFromString(ProxyServiceHelpers.DecryptString(PlainText).Replace("<hr size=\"1\" style=\"height:1px; border-top:1px dashed #cccccc;\">", "\r\n").
                                                            Replace("<br />", "\r\n").Replace("<br>", "\r\n"), new ContentType("text/plain"));
                    message.AlternateViews.Add(alternatePlainTextView);
                }

                message.BodyEncoding = Encoding.UTF8;
                message.Priority = IsImportant ? MailPriority.High : MailPriority.Normal;

                // The subject is decrypted unconditionally, unlike the bodies, which are handled
                // only when non-blank.
                message.Subject = ProxyServiceHelpers.DecryptString(Subject);

                // Setup CCs
                if (CC != null)
                {
                    // CC and BCC are optional, but once set they follow the same split-and-trim
                    // rule as To.
                    foreach (string cc in CC.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        message.CC.Add(cc.Trim());
                    }
                }

                //Setup BCCs
                if (BCC != null)
                {
                    foreach (string bcc in BCC.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        message.Bcc.Add(bcc.Trim());
                    }
                }

                // Add any attachments
                if (AttachmentPaths != null)
                {
                    foreach (string attachment in AttachmentPaths)
                    {
                        // Each entry is treated as a file path. Disposing the MailMessage at the
                        // end of the outer using also disposes these attachments.
                        message.Attachments.Add(new Attachment(attachment));
                    }
                }

                using (SmtpClient smtpClient = new SmtpClient(config.ServerAddress, config.ServerPort)
                                               {
                                                   EnableSsl = config.UseSsl
                                               })
                {
                    // Credentials are assigned only when a username is configured; otherwise the
                    // client sends without any.
                    if (!string.IsNullOrEmpty(config.Username))
                    {
                        var credential = new NetworkCredential(config.Username, config.Password);
                        var authType = config.AuthenticationMode;
                        // Any mode other than "default" (case-insensitive) registers the
                        // credential in a CredentialCache under host, port and that mode name,
                        // then reads it back under the same key. "Default" assigns the credential
                        // directly.
                        if (!string.Equals(authType, "default", StringComparison.OrdinalIgnoreCase))
                        {
                            var cache = new CredentialCache
                                        {
                                            {config.ServerAddress, config.ServerPort, authType, credential}
                                        };
                            smtpClient.Credentials = cache.GetCredential(config.ServerAddress, config.ServerPort, authType);
                        }
                        else
                        {
                            smtpClient.Credentials = credential;
                        }
                    }
                    // The setting is in seconds and SmtpClient.Timeout is in milliseconds, so the
                    // default 60 becomes 60000.
                    smtpClient.Timeout = SmtpSendEmailTimeoutSeconds * 1000;
                    await smtpClient.SendMailAsync(message);
                    Logger.InfoFormat("EmailManager.SendAsync() sent to: {0}", To);
                }
            }

            Logger.Debug("EmailManager.SendAsync() exit");
        }

        /// <summary>
        /// Keeps every character at or above space and, when allowNewLine is true, CR and LF; tabs
        /// and other control characters are dropped. For "a\tb\r\nc" it returns "ab\r\nc" with
        /// allowNewLine true and "abc" with false. str must not be null.
        /// </summary>
        public static string RemoveControlCharacters(string str, bool allowNewLine)
        {
            StringBuilder sb = new StringBuilder(str.Length);
            foreach (char c in str)
            {
                // If the character is not a control character or it is CR or NL, then don't remove the character
                if (c >= ' ' || (allowNewLine && (c == '\n' || c == '\r')))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private static int SmtpSendEmailTimeoutSeconds
        {
            // Read from app settings on every send, defaulting to 60. A non-numeric value makes
            // Convert.ToInt32 throw inside SendAsync.
            get { return Convert.ToInt32(ConfigurationManager.AppSettings["SmtpSendEmailTimeoutSeconds"] ?? "60"); }
        }
    }
}

/*
 * Lists the email delivery modes and declares mailbox configuration and setup records. The setup
 * carries the password together with the SMTP and IMAP hosts and ports, while the configuration
 * holds only a nullable password-protection string.
 */
namespace NorvoVan.Core;
public enum EmailDeliveryMode{DirectMailbox,NormalEmail,CopyOnly}
public sealed partial record MailboxConfiguration{public string? PasswordProtection{get;init;}public bool WhatsAppSendPreparedText{get;init;}public bool WhatsAppOpportunisticCapture{get;init;}public bool AutomationUserOptedInDefault{get;init;}}
public sealed partial record MailboxSetup{public string Password{get;init;}="";public string SmtpHost{get;init;}="";public int SmtpPort{get;init;}public string ImapHost{get;init;}="";public int ImapPort{get;init;}public bool WhatsAppSendPreparedText{get;init;}}

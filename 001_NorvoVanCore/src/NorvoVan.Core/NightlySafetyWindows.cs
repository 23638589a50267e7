namespace NorvoVan.Core;
public enum EmailDeliveryMode{DirectMailbox,NormalEmail,CopyOnly}
public sealed record MailboxConfiguration(bool Connected,string? Username,string? PasswordProtection,bool WhatsAppSendPreparedText,bool WhatsAppOpportunisticCapture,bool AutomationUserOptedInDefault);
public sealed record MailboxSetup(string? EmailAddress,string Username,string Password,string SmtpHost,int SmtpPort,string ImapHost,int ImapPort,bool WhatsAppSendPreparedText);

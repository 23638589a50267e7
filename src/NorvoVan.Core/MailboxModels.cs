namespace NorvoVan.Core;

public sealed partial record MailboxSetup(
    MailProvider Provider,
    MailboxMode Mode,
    string EmailAddress,
    string DisplayName,
    string IncomingServer,
    int IncomingPort,
    TransportSecurity IncomingSecurity,
    string OutgoingServer,
    int OutgoingPort,
    TransportSecurity OutgoingSecurity,
    string Username,
    string Secret,
    AdminAutomationMode AutomationMode
);

public sealed partial record MailboxConfiguration(
    Guid Id,
    MailProvider Provider,
    MailboxMode Mode,
    string EmailAddress,
    string DisplayName,
    string IncomingServer,
    int IncomingPort,
    TransportSecurity IncomingSecurity,
    string OutgoingServer,
    int OutgoingPort,
    TransportSecurity OutgoingSecurity,
    string Username,
    bool Connected,
    DateTimeOffset? LastSuccessfulSend,
    DateTimeOffset? LastReplyCheck,
    string ConnectionStatus,
    AdminAutomationMode AutomationMode,
    string? SignaturePhone = null,
    string? SignatureWebsite = null,
    string? SignatureText = null
);

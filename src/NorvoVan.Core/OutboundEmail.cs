/*
 * Defines an email record that holds an outgoing message and its state, a strict yes/no classifier
 * for approval replies, and a Hostinger mailbox preset.
 */
namespace NorvoVan.Core;

/// <summary>A fully prepared email.</summary>
public sealed partial record PreparedEmail(
    Guid MessageId,
    string To,
    string Subject,
    string Body,
    OutgoingMessageState State,
    string? MailtoUri,
    IReadOnlyList<string> AttachmentNames,
    IReadOnlyList<string> MaterialisedPaths);

/// <summary>Tiny deterministic reply parser for approval emails.</summary>
public static class ReplyParser
{
    /// <summary>
    /// A null body is treated as empty and comes back Ambiguous.
    /// </summary>
    public static ReplyDecision ParseYesNo(string body)
    {
        // Whitespace is trimmed first, then trailing dots and exclamation marks. So " yes please!!
        // " becomes "YES PLEASE", but "yes !" leaves "YES " and does not match.
        var text = (body ?? string.Empty).Trim().TrimEnd('.', '!').ToUpperInvariant();
        if (text is "YES" or "YES PLEASE" or "YES, THAT WORKS" or "YES THAT'S FINE" or "YES THAT WORKS" or "YES, THAT'S FINE"
                 or "CONFIRM" or "CONFIRMED")
            return ReplyDecision.Yes;
        if (text is "NO" or "NO THANKS" or "NO, THANKS" or "CAN'T MAKE IT" or "CANNOT MAKE IT")
            return ReplyDecision.No;
        // Any extra wording, even around a recognised phrase, falls through to Ambiguous.
        return ReplyDecision.Ambiguous;
    }
}

/// <summary>Disclosed presets.</summary>
public static class MailPresets
{
    /// <summary>
    /// Uses implicit TLS on IMAP port 993 and SMTP port 465, with the email address as the login
    /// username.
    /// </summary>
    public static MailboxSetup Hostinger(string email, string displayName, string password,
        MailboxMode mode = MailboxMode.SendAndMonitor)
        => new(
            MailProvider.Hostinger,
            mode,
            email,
            displayName,
            IncomingServer: "imap.hostinger.com",
            IncomingPort: 993,
            IncomingSecurity: TransportSecurity.SslTls,
            OutgoingServer: "smtp.hostinger.com",
            OutgoingPort: 465,
            OutgoingSecurity: TransportSecurity.SslTls,
            Username: email,
            Secret: password,
            AutomationMode: AdminAutomationMode.AskMe);
}

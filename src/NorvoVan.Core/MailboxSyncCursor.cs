namespace NorvoVan.Core;

/// <summary>Durable IMAP cursor for one local mailbox folder.</summary>
public sealed record MailboxSyncCursor(long UidValidity, long LastUid, DateTimeOffset? LastCheckedUtc);

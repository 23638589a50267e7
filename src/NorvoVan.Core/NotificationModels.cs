/*
 * Defines notification severity, plus recipients, settings, system notifications and internal
 * messages as immutable positional records.
 */
namespace NorvoVan.Core;
public enum NotificationSeverity{Information,Warning,Critical}
/// <summary>
/// AppRole defaults to "ADMINISTRATOR" when a recipient is built without one.
/// </summary>
public sealed record NotificationRecipient(Guid Id,string DisplayName,ContactMethodKind Method,string Value,bool Enabled,string AppRole="ADMINISTRATOR");
public sealed record NotificationSettings(bool InternalEnabled,bool EmailUnavailableAdmins,bool AppointmentMoved,int SmallAmountMinutes,decimal SmallMoneyAmount,bool BackupFailed,bool ExportFailed,bool RestoreTestFailedOrOverdue,bool UnsentCriticalEmails,bool UnmatchedReplies,bool DocumentSeriesProblems);
/// <summary>
/// CollapsesUntilUtc is optional and defaults to null.
/// </summary>
public sealed record SystemNotification(Guid Id,string Source,string Severity,string Title,string Body,string Status,string AppRole,DateTimeOffset CreatedUtc,bool Urgent,DateTimeOffset? CollapsesUntilUtc=null);
/// <summary>
/// Severity is a string here, not the NotificationSeverity enum.
/// </summary>
public sealed record InternalMessage(Guid Id,Guid SenderUserId,string SenderName,string AppRole,Guid ReceiverUserId,string Severity,string Subject,string Body,bool Unread,bool Urgent,DateTimeOffset CreatedUtc);

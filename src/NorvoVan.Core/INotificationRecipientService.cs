/*
 * Declares the management of notification recipients, notification settings, system notifications
 * and internal messages. A separate attention-provider interface returns notification attention
 * items.
 */
namespace NorvoVan.Core;

public interface INotificationRecipientService
{
    Task<IReadOnlyList<NotificationRecipient>> GetRecipientsAsync(CancellationToken ct=default);
    Task SaveRecipientAsync(NotificationRecipient recipient,CancellationToken ct=default);
    Task DeleteRecipientAsync(Guid id,CancellationToken ct=default);
    Task<NotificationSettings> GetSettingsAsync(CancellationToken ct=default);
    Task SaveSettingsAsync(NotificationSettings settings,CancellationToken ct=default);
    /// <summary>
    /// Notifications default to a limit of 500, while internal messages below default to 200.
    /// </summary>
    Task<IReadOnlyList<SystemNotification>> QueryNotificationsAsync(int limit=500,CancellationToken ct=default);
    /// <summary>
    /// localMoment may be left null, and urgent defaults to false.
    /// </summary>
    Task RecordAppEventAsync(string scope,string type,string title,string body,DateTimeOffset? localMoment=null,bool urgent=false,CancellationToken ct=default);
    /// <summary>
    /// Takes one NotificationRecipient as the admin and returns the InternalMessage record that
    /// results.
    /// </summary>
    Task<InternalMessage> SendInternalMessageAsync(NotificationRecipient admin,NotificationSeverity severity,string subject,string body,bool urgent=false,CancellationToken ct=default);
    Task<IReadOnlyList<InternalMessage>> QueryInternalMessagesAsync(int limit=200,CancellationToken ct=default);
    Task MarkNotificationReadAsync(Guid id,CancellationToken ct=default);
    Task MarkMessageReadAsync(Guid id,CancellationToken ct=default);
}

public interface INotificationAttentionProvider
{
    Task<IReadOnlyList<AttentionItem>> GetNotificationAttentionAsync(CancellationToken ct=default);
}

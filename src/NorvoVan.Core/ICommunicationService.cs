/*
 * Declares the communications contract: mailbox connection and delivery-mode settings, then
 * preparing a draft with or without a file. A prepared message can then be approved, sent, marked
 * as sent by WhatsApp, opened, or manually sent, or it can be discarded. Each prepared message is
 * known by the Guid that PrepareAsync or PrepareWithFileAsync returns, and the later calls take
 * that id. The query methods cap their results with a limit, which defaults to 500 for outgoing
 * messages and 200 for incoming replies.
 */
namespace NorvoVan.Core;

public interface ICommunicationService
{
    Task<MailboxConfiguration> GetMailboxAsync(CancellationToken ct=default);
    Task ConnectAsync(MailboxSetup setup, CancellationToken ct=default);
    Task TestConnectionAsync(CancellationToken ct=default);
    Task DisconnectAsync(CancellationToken ct=default);
    Task<EmailDeliveryMode> GetDeliveryModeAsync(CancellationToken ct=default);
    Task SetDeliveryModeAsync(EmailDeliveryMode mode,CancellationToken ct=default);
    Task<Guid> PrepareAsync(CommunicationDraft draft,CancellationToken ct=default);
    Task<Guid> PrepareWithFileAsync(CommunicationDraft draft,string filePath,CancellationToken ct=default);
    Task ApproveAsync(Guid messageId,CancellationToken ct=default);
    Task SendNowAsync(Guid messageId,CancellationToken ct=default);
    Task MarkWhatsAppSentAsync(Guid messageId,CancellationToken ct=default);
    /// <summary>
    /// materialiseAttachments is false when the caller does not pass it.
    /// </summary>
    Task<PreparedEmail> GetPreparedEmailAsync(Guid messageId,bool materialiseAttachments=false,CancellationToken ct=default);
    Task MarkOpenedForSendingAsync(Guid messageId,CancellationToken ct=default);
    Task MarkManualSentAsync(Guid messageId,CancellationToken ct=default);
    Task DiscardPreparedAsync(Guid messageId,CancellationToken ct=default);
    Task<IReadOnlyList<OutgoingMessage>> QueryOutgoingAsync(int limit=500,CancellationToken ct=default);
    Task<IReadOnlyList<IncomingReply>> QueryIncomingAsync(int limit=200,CancellationToken ct=default);
    Task<IReadOnlyList<CommunicationTemplate>> QueryTemplatesAsync(CancellationToken ct=default);
    Task<Guid> SaveTemplateAsync(string name,CommunicationType type,string subject,string body,bool enabled,CancellationToken ct=default);
    Task ProcessDueAsync(CancellationToken ct=default);
    Task CheckRepliesAsync(CancellationToken ct=default);
}

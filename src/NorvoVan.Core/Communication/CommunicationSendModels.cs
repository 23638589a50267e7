/*
 * Immutable records for a versioned message template, the outcome of a send and an email
 * attachment held as raw bytes.
 */
namespace NorvoVan.Core;

public sealed partial record CommunicationTemplate(Guid Id, string Name, CommunicationType Type, string Subject, string Body, int Version, bool Enabled);

/// <summary>
/// Acceptance and delivery certainty are separate flags, and FailureCode is null unless it is
/// given.
/// </summary>
public sealed record SendResult(bool Accepted, bool DeliveryCertain, string? ProviderMessageId, string? FailureCode = null);

public sealed record EmailAttachmentPayload(string FileName, string ContentType, byte[] Content);

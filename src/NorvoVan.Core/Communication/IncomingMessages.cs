/*
 * Immutable records for an inbound mail envelope with its threading headers, and for a received
 * reply.
 */
namespace NorvoVan.Core;

/// <summary>
/// Body and Uid default to null, so an envelope can be built from its headers alone.
/// </summary>
public sealed record IncomingEnvelope(string MessageId, string? InReplyTo, IReadOnlyList<string> References, string From, string To, string Subject, DateTimeOffset Date, string? Body = null, long? Uid = null);

public sealed partial record IncomingReply(Guid Id, string From, string Subject, string Body, DateTimeOffset ReceivedUtc, string State);

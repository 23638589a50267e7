using System;
using System.Collections.Generic;

namespace NorvoVan.Core
{
    /// <summary>Data required to create a draft quote for a customer and optional linked job.</summary>
    public sealed record QuoteDraft(
        Guid CustomerId,
        Guid? JobId,
        string Title,
        DateOnly CreatedDate,
        DateOnly ExpiryDate,
        IReadOnlyList<DocumentLine> Lines,
        string? Notes = null,
        string? Terms = null,
        DateOnly? FollowUpOn = null);

    /// <summary>Lightweight quote record returned by the quote-pipeline queries.</summary>
    public sealed record QuoteSummary(
        Guid Id,
        string Number,
        string Customer,
        DateOnly CreatedDate,
        DateOnly ExpiryDate,
        QuoteStatus Status,
        decimal Total,
        Guid? JobId,
        int Revision,
        bool DraftReady = false,
        Guid CustomerId = default)
    {
        /// <summary>
        /// User-facing status label for the quote pipeline. Distinguishes a new
        /// draft that still needs details before it can be issued from one that
        /// is ready to send.
        /// </summary>
        public string DisplayStatus =>
            Status == QuoteStatus.Draft
                ? DraftReady ? "Ready to Issue" : "Draft — Needs Details"
                : Status.ToString();
    }
}

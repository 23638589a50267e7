using System;
using System.Collections.Generic;

namespace NorvoVan.Core
{
    /// <summary>Data required to create a draft invoice for a customer and optional job or quote.</summary>
    public sealed record InvoiceDraft(
        Guid CustomerId,
        Guid? JobId,
        Guid? SourceQuoteId,
        DateOnly InvoiceDate,
        DateOnly SupplyDate,
        DateOnly DueDate,
        IReadOnlyList<DocumentLine> Lines,
        string? Reference = null,
        string? Notes = null);
}

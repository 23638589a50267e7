/*
 * One duplicate-review row: incoming name, summary, warning, match confidence, optional existing
 * id and chosen decision.
 */
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

public sealed record ImportReviewRow(
    int SourceRow,
    string IncomingName,
    string Summary,
    string Warning,
    DuplicateConfidence DuplicateConfidence,
    Guid? ExistingId,
    DuplicateDecision Decision
);

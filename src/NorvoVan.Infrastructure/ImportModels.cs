/*
 * Immutable records carrying a spreadsheet import: the loaded workbook's sheets, column-to-field
 * mappings, a parsed preview of one sheet with its source SHA-256 hash, per-row duplicate
 * decisions, and the final outcome counts.
 */
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

public sealed record ImportWorkbook(
    string SourcePath,
    string SourceType,
    IReadOnlyList<ImportSheet> Sheets
);

public sealed record ImportMapping(
    string ColumnKey,
    string TargetField,
    bool Suggested = false
);

public sealed record ImportPreview(
    string SourcePath,
    string SourceType,
    string Sheet,
    int HeaderRow,
    IReadOnlyList<ImportColumn> Columns,
    IReadOnlyList<ImportRow> Rows,
    string SourceSha256
);

/// <summary>
/// ExistingAccountId defaults to null when no existing account is given.
/// </summary>
public sealed record ImportDecision(
    int SourceRow,
    DuplicateDecision Decision,
    Guid? ExistingAccountId = null
);

public sealed record ImportResult(
    Guid BatchId,
    int Read,
    int Created,
    int Merged,
    int Skipped,
    int NeedsReview
);

namespace NorvoVan.Core;

/// <summary>A detected bank column with its heading and a sample value.</summary>
public sealed record BankColumn(string Key, string Heading, string Sample);

/// <summary>The explicit field assigned to a bank column.</summary>
public sealed record BankMapping(string ColumnKey, BankOfficeField Field);

/// <summary>Rows and columns read from a bank file, for review before save.</summary>
public sealed record BankImportInspection(string SourcePath, string FileName,
    IReadOnlyList<IReadOnlyList<string>> Rows, int DetectedHeaderRow,
    IReadOnlyList<BankColumn> Columns);

/// <summary>One row as the user will see it before committing the import.</summary>
public sealed record BankPreviewRow(int SourceRow, DateOnly? Date, string Description,
    decimal? MoneyIn, decimal? MoneyOut, string? Reference, string Status);

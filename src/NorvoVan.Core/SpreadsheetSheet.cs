using System.IO.Compression;
using System.Text.Json;

namespace NorvoVan.Core;

/// <summary>
/// One workbook sheet of exported rows.
/// </summary>
public sealed record SpreadsheetSheet(string Name, IReadOnlyList<string> Headers, List<string[]> Rows);

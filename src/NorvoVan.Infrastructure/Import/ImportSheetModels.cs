/*
 * Records for import data: named sheets with estimated row counts, keyed columns, and rows of
 * string values.
 */
using System.IO.Compression;
using System.Text; using ExcelDataReader;

namespace NorvoVan.Infrastructure;
public sealed record ImportSheet(string Name, int EstimatedRows);
public sealed record ImportColumn(int Ordinal,string Heading,string Key);
public sealed record ImportRow(int SourceRow,IReadOnlyList<string> Values);

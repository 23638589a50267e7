/*
 * Defines the kinds of business data an import handles and the immutable records for an import's
 * preview and its final counts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using ExcelDataReader;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

public enum BusinessImportType { Customers, Jobs, Appointments, Quotes, Invoices, CreditNotes, Payments, CustomerOpeningCredit, Refunds }

public sealed record BusinessImportPreviewRow(int SourceRow, string Summary, string Warning);
/// <summary>
/// TotalRows is stored apart from Rows, so the count need not equal the preview list's length.
/// </summary>
public sealed record BusinessImportPreview(string Path, BusinessImportType Type, IReadOnlyList<string> Headers, IReadOnlyList<BusinessImportPreviewRow> Rows, int TotalRows, string SourceSha256);
public sealed record BusinessImportResult(Guid BatchId, int Read, int Imported, int Skipped, int NeedsReview);

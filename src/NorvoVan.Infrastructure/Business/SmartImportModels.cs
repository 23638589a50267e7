using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary>Candidate customer extracted from a source document, without invoice/business totals.</summary>
public sealed record SmartCustomerCandidate(Guid Id, string Name, string? Reason);

/// <summary>UI-neutral result of preparing a source document for operator confirmation.</summary>
public sealed record SmartImportReview(
    string SourceHash,
    bool AlreadyImported,
    IReadOnlyList<SmartCustomerCandidate> Customers,
    IReadOnlyList<string> InvoiceWarnings);

/// <summary>Operator-approved import data.</summary>
public sealed record SmartImportDecision(
    string SourcePath,
    string SourceHash,
    SmartDocumentKind Kind,
    Guid? ExistingCustomerId,
    string? CustomerName,
    string? BusinessName,
    string? Email,
    string? Phone,
    string? Address,
    string? Postcode,
    string? InvoiceNumber,
    DateOnly? InvoiceDate,
    DateOnly? DueDate,
    decimal? Subtotal,
    decimal? Vat,
    decimal? Total,
    IReadOnlyList<DocumentLine> Lines,
    SmartImportProposal? OriginalProposal = null);

/// <summary>What the operator chose for one row of a customer list.</summary>
public enum SmartCustomerBatchAction { CreateNew, UseExisting, Skip }

/// <summary>Operator-approved row of a customer list.</summary>
public sealed record SmartCustomerBatchDecision(
    int SourceRow,
    SmartCustomerBatchAction Action,
    Guid? ExistingCustomerId,
    string? Name,
    string? BusinessName,
    string? Email,
    string? Phone,
    string? Address,
    string? Postcode);

/// <summary>Result of committing one customer list.</summary>
public sealed record SmartImportBatchOutcome(int Created, int Linked, int Skipped, Guid SourceAttachmentId);

/// <summary>Result of committing one import.</summary>
public sealed record SmartImportOutcome(Guid CustomerId, Guid? InvoiceId, Guid SourceAttachmentId, Guid? QuoteId = null);

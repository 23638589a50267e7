/*
 * Two immutable records for a job: a draft with address parts kept as separate fields, and a read
 * view that holds the customer name, one Location string, the completion time and the archive
 * flag.
 */
namespace NorvoVan.Core;

/// <summary>
/// Only CustomerId and Title must be given; Status defaults to Planned and every other field to
/// null.
/// </summary>
public sealed record JobDraft(
    Guid CustomerId,
    string Title,
    string? Description = null,
    string? AddressLine1 = null,
    string? AddressLine2 = null,
    string? Town = null,
    string? County = null,
    string? Postcode = null,
    string? Notes = null,
    JobStatus Status = JobStatus.Planned,
    DateOnly? TargetDate = null);

public sealed record JobRecord(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    string Title,
    string? Description,
    string? Location,
    JobStatus Status,
    DateOnly? TargetDate,
    DateTimeOffset? CompletedUtc,
    bool IsArchived,
    DateTimeOffset UpdatedUtc);

/*
 * Positional records for an update candidate with its signed manifest, the update screen's view,
 * history entries and the result of each step.
 */
namespace NorvoVan.Core;

public sealed record UpdateCandidate(string Version, UpdateClassification Classification, string ReleaseNotes, long PackageSize, bool Eligible, string CustomerMessage, SignedReleaseManifest SignedManifest);
public sealed record UpdateView(string CurrentVersion, string Coverage, string Status, string AvailableVersion, string ReleaseNotes, bool CanInstall, int Progress, IReadOnlyList<UpdateHistoryEntry> History);
public sealed record UpdateHistoryEntry(string Version, DateTimeOffset OccurredUtc, UpdateClassification Classification, string Result);
/// <summary>
/// Candidate defaults to null, so a result can report success or failure without carrying one.
/// </summary>
public sealed record UpdateResult(bool Succeeded, string Message, UpdateCandidate? Candidate = null);

/*
 * Describes repetition by kind, interval and count; the defaults give one non-repeating
 * occurrence.
 */
namespace NorvoVan.Core;

public sealed record RecurrenceRule(
    RecurrenceKind Kind = RecurrenceKind.None,
    int Interval = 1,
    int Occurrences = 1);

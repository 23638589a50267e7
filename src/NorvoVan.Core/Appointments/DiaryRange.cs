/*
 * Pairs a start and end instant as an immutable, value-equal record.
 */
namespace NorvoVan.Core;

public sealed record DiaryRange(DateTimeOffset StartUtc, DateTimeOffset EndUtc);

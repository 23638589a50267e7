namespace NorvoVan.Core;

/// <summary>One weekday's opening hours. Times are local wall-clock.</summary>
public sealed record BusinessHour(DayOfWeek Day, bool IsOpen, TimeOnly Opens, TimeOnly Closes);

/// <summary>An internal block of time.</summary>
public sealed record ScheduleBlock(Guid Id, string Title, DateTimeOffset StartUtc, DateTimeOffset EndUtc, string Kind);

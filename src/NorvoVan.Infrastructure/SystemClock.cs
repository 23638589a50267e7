/*
 * Supplies real wall-clock time, both in UTC and in local offset, to IClock consumers.
 */
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
public sealed class SystemClock:IClock
{
    public DateTimeOffset UtcNow=>DateTimeOffset.UtcNow;
    public DateTimeOffset LocalNow=>DateTimeOffset.Now;
}

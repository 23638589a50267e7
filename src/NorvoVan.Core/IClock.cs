/*
 * Puts the current UTC and local times behind an interface.
 */
namespace NorvoVan.Core;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
    DateTimeOffset LocalNow { get; }
}

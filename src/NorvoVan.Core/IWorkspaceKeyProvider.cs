/*
 * Abstracts a workspace key as bytes, either fetched or created on demand, or stored as given.
 */
namespace NorvoVan.Core;

public interface IWorkspaceKeyProvider
{
    Task<byte[]> GetOrCreateAsync(CancellationToken cancellationToken = default);
    Task StoreAsync(ReadOnlyMemory<byte> key, CancellationToken cancellationToken = default);
}

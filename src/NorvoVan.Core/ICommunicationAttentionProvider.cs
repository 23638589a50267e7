/*
 * A contract that returns a read-only list of communication attention items.
 */
namespace NorvoVan.Core;

public interface ICommunicationAttentionProvider
{
    Task<IReadOnlyList<AttentionItem>> GetCommunicationAttentionAsync(CancellationToken ct=default);
}

/*
 * Declares how customer attention items are fetched, and a contributor contract that takes
 * attention items tagged with a source department id.
 */
namespace NorvoVan.Core;

public interface ICustomerAttentionProvider
{
    Task<IReadOnlyList<AttentionItem>> GetAttentionAsync(CancellationToken cancellationToken = default);
}

public interface IMainBrainDataContributor
{
    Task ContributeAsync(MainBrainContribution contribution, CancellationToken cancellationToken = default);
}

public sealed record MainBrainContribution(string SourceDepartmentId, IReadOnlyList<AttentionItem> Items);

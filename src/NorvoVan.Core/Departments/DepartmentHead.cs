/*
 * Presents a department definition through the IDepartmentHead interface and adds an enabled flag
 * supplied at construction. Every property except IsEnabled and State reads straight from the
 * definition, and the attention list is always empty.
 */
namespace NorvoVan.Core;

public sealed class DepartmentHead : IDepartmentHead
{
    private readonly DepartmentDefinition _definition;
    private readonly bool _isEnabled;

    public DepartmentHead(DepartmentDefinition definition, bool isEnabled)
    {
        _definition = definition;
        _isEnabled = isEnabled;
    }

    public string DepartmentId => _definition.Id;
    public string DisplayName => _definition.Name;
    public string Description => _definition.Description;
    public string Example => _definition.Example;
    public bool IsMandatory => _definition.IsMandatory;
    /// <summary>
    /// A mandatory definition overrides the flag, so passing false still yields enabled and
    /// therefore Ready.
    /// </summary>
    public bool IsEnabled => _definition.IsMandatory || _isEnabled;
    public DepartmentState State => IsEnabled ? DepartmentState.Ready : DepartmentState.Disabled;
    public IReadOnlyCollection<string> Capabilities => _definition.Capabilities;

    public ValueTask<IReadOnlyList<AttentionItem>> GetAttentionItemsAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult<IReadOnlyList<AttentionItem>>(Array.Empty<AttentionItem>());
}

namespace NorvoVan.App;

public sealed partial class CustomerEditorViewModel
{
    /// <summary>True once the record has been saved: notes, contacts and archiving need it.</summary>
    public bool IsExisting => id is not null;
}

/*
 * Shows a department's display name and description on its page, together with a fixed status text
 * saying no operational records exist in Phase 1.
 */
using NorvoVan.Core;

namespace NorvoVan.App;

public sealed class DepartmentPageViewModel
{
    private IDepartmentHead department;

    public DepartmentPageViewModel(IDepartmentHead department)
    {
        this.department = department;
    }

    public string DisplayName => department.DisplayName;
    public string Description => department.Description;
    public string Status => "This department is enabled and ready for a future product phase. No operational records are available in Phase 1.";
}

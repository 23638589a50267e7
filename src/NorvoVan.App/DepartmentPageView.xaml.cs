/*
 * Code-behind that loads the department page's XAML-defined content.
 */
using System.Windows.Controls;

namespace NorvoVan.App;

public partial class DepartmentPageView : UserControl
{
    public DepartmentPageView()
    {
        InitializeComponent();
    }
}

using System.Windows.Controls;

namespace NorvoVan.App;

/// <summary>
/// Interaction logic for MoneyView.xaml
/// </summary>
public partial class MoneyView : UserControl
{
    public MoneyView()
    {
        // Builds the layout and named elements declared in MoneyView.xaml.
        InitializeComponent();
    }
}

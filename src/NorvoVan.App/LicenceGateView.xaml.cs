using System.Windows.Controls;

namespace NorvoVan.App;

/// <summary>
/// Interaction logic for LicenceGateView.xaml
/// </summary>
public partial class LicenceGateView : UserControl
{
    public LicenceGateView()
    {
        // Builds the layout and named elements declared in LicenceGateView.xaml.
        InitializeComponent();
    }
}

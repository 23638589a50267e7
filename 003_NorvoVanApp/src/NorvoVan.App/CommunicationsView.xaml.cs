using System.Windows.Controls;
namespace NorvoVan.App;
public partial class CommunicationsView : UserControl
{
    public CommunicationsView() => InitializeComponent();
}

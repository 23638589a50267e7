using System.Windows.Controls;
namespace NorvoVan.App;
public partial class DevelopmentAddonView:UserControl{public DevelopmentAddonView(){InitializeComponent();}}

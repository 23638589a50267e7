using System.Windows.Controls;
namespace NorvoVan.App;
public partial class DashboardView:UserControl{public DashboardView(){InitializeComponent();}}

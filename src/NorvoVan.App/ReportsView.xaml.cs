using System.Windows.Controls;
namespace NorvoVan.App;
public partial class ReportsView:UserControl{public ReportsView(){InitializeComponent();}}

using System.Windows.Controls;
namespace NorvoVan.App;
public partial class CustomersView:UserControl{public CustomersView(){InitializeComponent();}}

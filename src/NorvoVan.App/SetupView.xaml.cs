using System.Windows.Controls;
namespace NorvoVan.App;
public partial class SetupView:UserControl{public SetupView(){InitializeComponent();}}

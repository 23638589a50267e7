using System.Windows.Controls;
namespace NorvoVan.App;
public partial class SettingsView:UserControl{public SettingsView(){InitializeComponent();}}

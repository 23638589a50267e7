/*
 * Hosts the bank CSV wizard: completion sets DialogResult true and closes, cancel only closes, and
 * currency grid formatting runs once loaded.
 */
using System.Windows;
namespace NorvoVan.App;
public partial class BankImportWizard : Window
{
    public BankImportWizard(Core.IMoneyService service)
    {
        InitializeComponent();
        DataContext = new BankImportWizardViewModel(service, () => { DialogResult = true; Close(); }, Close);
        Loaded += (_, _) => CurrencyDataGridFormatting.ApplyAll(this);
    }
}

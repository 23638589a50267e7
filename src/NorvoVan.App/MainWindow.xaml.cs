using System.Windows;

namespace NorvoVan.App;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        // Makes the view model the binding source for the whole window.
        DataContext = viewModel;
    }
}

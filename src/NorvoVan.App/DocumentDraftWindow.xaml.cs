/*
 * Sets up one draft window for either a quote or an invoice, bound to the given
 * FinancialViewModel, and closes it when that view model raises DraftSaved.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorvoVan.App;

public partial class DocumentDraftWindow : Window
{
    public DocumentDraftWindow(FinancialViewModel viewModel, bool quote)
    {
        InitializeComponent();
        DataContext = viewModel;
        Title = quote ? "New Quote" : "New Invoice";
        Heading.Text = Title;
        QuotePicker.Visibility = quote ? Visibility.Collapsed : Visibility.Visible;
        DateLabel.Visibility = quote ? Visibility.Visible : Visibility.Collapsed;
        ExpiryPicker.Visibility = quote ? Visibility.Visible : Visibility.Collapsed;
        CreateButton.Content = "Save Draft";
        // The Save Draft button runs the view model's quote or invoice command, depending on
        // quote.
        CreateButton.Command = quote ? viewModel.CreateQuoteCommand : viewModel.CreateInvoiceCommand;
        EventHandler saved = (_, _) => Close();
        viewModel.DraftSaved += saved;
        // Detaching on Closed stops a later DraftSaved from this view model from calling Close on
        // a window that has already closed.
        Closed += (_, _) => viewModel.DraftSaved -= saved;
    }

    private async void InvoiceQuoteChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded check ignores selection changes raised while the window is still
        // initialising.
        if (IsLoaded && DataContext is FinancialViewModel viewModel) await viewModel.LoadInvoiceQuoteAsync();
    }
}

/*
 * Adjusts a XAML-built screen for quotes, invoices and credit notes once it has loaded. It walks
 * its own visual tree to add invoice status and credit columns, rebind the quote status column,
 * insert edit-draft buttons and give payment-method combo boxes a readable template. A right-click
 * selects the clicked row, copies its item into the matching selection property of the
 * FinancialViewModel held in DataContext, and attaches a menu of that view model's commands. The
 * button handlers prepare the view model and then open a modal DocumentDraftWindow owned by the
 * host window. HumanEnumConverter turns several enum values into display labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using NorvoVan.Core;

namespace NorvoVan.App
{
    public partial class FinancialView : UserControl
    {
        public FinancialView()
        {
            InitializeComponent();
            // Passing true registers for events already marked handled, so the row is found even
            // when the grid or a cell has handled the preview click.
            AddHandler(PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(OnRightClick), true);
            Loaded += (_, _) =>
            {
                // Loaded can fire again when the control is re-added to the tree, and the column
                // and button helpers check header or content text before inserting so a second run
                // adds no duplicates.
                AddCreditColumns(this); AddDraftButtons(this); ApplyHumanPaymentNames(this); CurrencyDataGridFormatting.ApplyAll(this);
            };
        }
        void OnRightClick(object sender, MouseButtonEventArgs e)
        {
            // The click usually lands on an inner element such as a cell's text, so FindRow climbs
            // from it to the enclosing row.
            var row = FindRow(e.OriginalSource as DependencyObject);
            // Clicks outside any row, such as on a header or blank area, or with no
            // FinancialViewModel in DataContext leave everything untouched.
            if (row is null || DataContext is not FinancialViewModel vm) { return; }

            row.IsSelected = true;
            row.Focus();

            // A new menu is built on every click and only attached to the row at the end, so item
            // types not handled below return before any menu is attached.
            var menu = new ContextMenu();
            if (row.Item is QuoteSummary q)
            {
                // The view model's selection is set to this row's quote so that it matches the row
                // the menu was opened on.
                vm.SelectedQuote = q;
                menu.Items.Add(Item("Turn into Invoice", vm.InvoiceFromQuoteCommand));
                menu.Items.Add(Item("Save Quote PDF Copy", vm.SaveQuotePdfCommand));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Delete Quote", vm.DeleteQuoteCommand));
            }
            else if (row.Item is InvoiceSummary i)
            {
                vm.SelectedInvoice = i;
                menu.Items.Add(Item("Save Invoice PDF Copy", vm.SaveInvoicePdfCommand));
            }
            else if (row.Item is CreditNoteSummary c)
            {
                vm.SelectedCreditNote = c;
                menu.Items.Add(Item("Save Credit Note PDF Copy", vm.SaveCreditPdfCommand));
            }
            else return;
            row.ContextMenu = menu;
        }
        private static MenuItem Item(string text, ICommand command) => new() { Header = text, Command = command };
        /// <summary>
        /// The second constructor argument is true for a quote and false for an invoice, the same
        /// flag the edit handlers pass to PrepareDraftEditorAsync.
        /// </summary>
        private void NewQuote_Click(object sender, RoutedEventArgs e) { if (DataContext is FinancialViewModel vm) { vm.PrepareNewDraft(); new DocumentDraftWindow(vm, true) { Owner = Window.GetWindow(this) }.ShowDialog(); } }
        private void NewInvoice_Click(object sender, RoutedEventArgs e) { if (DataContext is FinancialViewModel vm) { vm.PrepareNewDraft(); new DocumentDraftWindow(vm, false) { Owner = Window.GetWindow(this) }.ShowDialog(); } }
        /// <summary>
        /// The editor opens only when PrepareDraftEditorAsync reports true; as an async void
        /// handler, any exception from the await is raised on the dispatcher.
        /// </summary>
        private async void EditQuote_Click(object sender, RoutedEventArgs e) { if (DataContext is FinancialViewModel vm && await vm.PrepareDraftEditorAsync(true)) new DocumentDraftWindow(vm, true) { Owner = Window.GetWindow(this) }.ShowDialog(); }
        private async void EditInvoice_Click(object sender, RoutedEventArgs e) { if (DataContext is FinancialViewModel vm && await vm.PrepareDraftEditorAsync(false)) new DocumentDraftWindow(vm, false) { Owner = Window.GetWindow(this) }.ShowDialog(); }
        /// <summary>
        /// Depth-first search of every descendant, matching buttons by exact content text. Example:
        /// a panel [New Quote, New Invoice] gets Edit Draft Quote at index 1, giving [New Quote,
        /// Edit Draft Quote, New Invoice], then Edit Draft Invoice at index 3.
        /// </summary>
        private void AddDraftButtons(DependencyObject root)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is WrapPanel panel)
                {
                    var newQuoteButton = panel.Children.OfType<Button>().FirstOrDefault(x => x.Content?.ToString() == "New Quote");
                    if (newQuoteButton is not null && panel.Children.OfType<Button>().All(x => x.Content?.ToString() != "Edit Draft Quote"))
                    {
                        var editQuote = new Button { Content = "Edit Draft Quote" };
                        editQuote.Click += EditQuote_Click;
                        panel.Children.Insert(panel.Children.IndexOf(newQuoteButton) + 1, editQuote);
                    }
                    // Looked up after the quote insert, so IndexOf sees positions already shifted
                    // by it.
                    var newInvoiceButton = panel.Children.OfType<Button>().FirstOrDefault(x => x.Content?.ToString() == "New Invoice");
                    if (newInvoiceButton is not null && panel.Children.OfType<Button>().All(x => x.Content?.ToString() != "Edit Draft Invoice"))
                    {
                        var editInvoice = new Button { Content = "Edit Draft Invoice" };
                        editInvoice.Click += EditInvoice_Click;
                        panel.Children.Insert(panel.Children.IndexOf(newInvoiceButton) + 1, editInvoice);
                    }
                }
                AddDraftButtons(child);
            }
        }
        private void ApplyHumanPaymentNames(DependencyObject root)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // Only combo boxes whose source is a read-only list of PaymentMethod values are
                // matched; other combo boxes keep their template.
                if (child is ComboBox box && box.ItemsSource is IReadOnlyList<PaymentMethod>)
                    box.ItemTemplate = (DataTemplate)Resources["HumanEnumTemplate"];
                ApplyHumanPaymentNames(child);
            }
        }
        /// <summary>
        /// Returns null when no ancestor up to the tree root is a DataGridRow.
        /// </summary>
        static DataGridRow FindRow(DependencyObject value) { while (value is not null && value is not DataGridRow) value = VisualTreeHelper.GetParent(value); return value as DataGridRow; }
        /// <summary>
        /// Grids are recognised by the element type of their ObservableCollection source. For
        /// invoices, with columns [Number, Customer, Total, Actions], Status goes in at index 3 and
        /// Credit issued at index 4, both ending before the last column; Math.Max keeps the index
        /// at 0 for a grid with no columns.
        /// </summary>
        private static void AddCreditColumns(DependencyObject root)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is DataGrid grid && grid.ItemsSource is System.Collections.ObjectModel.ObservableCollection<QuoteSummary>)
                {
                    var existing = grid.Columns.OfType<DataGridTextColumn>().FirstOrDefault(x => x.Header?.ToString() == "Status");
                    if (existing is not null) existing.Binding = new Binding("DisplayStatus");
                }
                if (child is DataGrid grid2 && grid2.ItemsSource is System.Collections.ObjectModel.ObservableCollection<InvoiceSummary>)
                {
                    if (grid2.Columns.All(x => x.Header?.ToString() != "Status"))
                        grid2.Columns.Insert(Math.Max(0, grid2.Columns.Count - 1), new DataGridTextColumn { Header = "Status", Binding = new Binding("DisplayStatus") });
                    if (grid2.Columns.All(x => x.Header?.ToString() != "Credit issued"))
                        grid2.Columns.Insert(Math.Max(0, grid2.Columns.Count - 1), new DataGridTextColumn { Header = "Credit issued", Binding = new Binding("CreditState") });
                }
                AddCreditColumns(child);
            }
        }
    }

    /// <summary>
    /// Each enum has its own Other case because the switch matches on both type and value; unlisted
    /// values fall back to ToString, and null becomes an empty string.
    /// </summary>
    public sealed class HumanEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value switch
        {
            BusinessStructure.SoleTrader => "Sole Trader",
            BusinessStructure.LimitedCompany => "Limited Company",
            BusinessStructure.Partnership => "Partnership",
            BusinessStructure.Other => "Other",
            BusinessStyle.TradeFieldService => "Trade / Field Service",
            BusinessStyle.AppointmentBased => "Appointment Based",
            BusinessStyle.FreelancerConsultant => "Freelancer / Consultant",
            BusinessStyle.GeneralService => "General Service",
            BusinessStyle.Other => "Other",
            OfficeAutomationLevel.ShowMe => "Show me",
            OfficeAutomationLevel.AskMeFirst => "Ask me first",
            OfficeAutomationLevel.HandleRoutineAdmin => "Handle routine admin",
            PaymentMethod.BankTransfer => "Bank Transfer",
            PaymentMethod.CardExternal => "Card",
            PaymentMethod.Cash => "Cash",
            PaymentMethod.Cheque => "Cheque",
            PaymentMethod.Other => "Other",
            _ => value?.ToString() ?? ""
        };
        /// <summary>
        /// Returning Binding.DoNothing means a two-way binding through this converter never writes
        /// a value back to its source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }
}

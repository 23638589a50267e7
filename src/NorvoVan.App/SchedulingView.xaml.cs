/*
 * Code-behind that passes list events to the SchedulingViewModel in DataContext and does nothing
 * when DataContext is anything else. The new and edit buttons first prepare the view model, then
 * open a modal editor window that shares the same view model.
 */
using System.Windows;
using System.Windows.Controls;
using NorvoVan.Core;
namespace NorvoVan.App;
public partial class SchedulingView:UserControl
{
    public SchedulingView(){InitializeComponent();}
    private void NewAppointment_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SchedulingViewModel vm) return;
        vm.NewAppointmentCommand.Execute(null);
        new AppointmentEditorWindow { Owner = Window.GetWindow(this), DataContext = vm }.ShowDialog();
    }
    private void EditAppointment_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SchedulingViewModel vm || vm.SelectedAppointment is not { } selected) return;
        // Clearing the selection and then restoring the same item gives the setter two real
        // changes. A setter that ignores equal values, as ViewModelBase.Set does, therefore still
        // reacts before the editor opens.
        vm.SelectedAppointment = null; vm.SelectedAppointment = selected;
        new AppointmentEditorWindow { Owner = Window.GetWindow(this), DataContext = vm }.ShowDialog();
    }
    private void Appointment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is SchedulingViewModel vm && e.AddedItems.Count > 0 && e.AddedItems[0] is AppointmentRecord appointment) vm.SelectedAppointment = appointment;
    }
    private void OfferContacts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The whole current selection is sent each time, not just what changed. Every selected
        // item must be a CustomerSummary for the cast to succeed.
        if (DataContext is SchedulingViewModel vm && sender is ListBox list) vm.SetOfferContacts(list.SelectedItems.Cast<CustomerSummary>().ToList());
    }
}

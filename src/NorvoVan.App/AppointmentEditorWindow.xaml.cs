/*
 * Editor dialog that closes with a true result when the bound scheduling model reports a save, and
 * with false on cancel. The save subscription follows the DataContext and is dropped when the
 * window closes.
 */
using System.Windows;

namespace NorvoVan.App;

public partial class AppointmentEditorWindow : Window
{
    public AppointmentEditorWindow()
    {
        InitializeComponent();
        // Moving the handler from the old model to the new one means only the current model's save
        // can end this dialog.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SchedulingViewModel old)
                old.AppointmentSaved -= AppointmentSaved;
            if (e.NewValue is SchedulingViewModel model)
                model.AppointmentSaved += AppointmentSaved;
        };
        Closed += (_, _) =>
        {
            if (DataContext is SchedulingViewModel model)
                model.AppointmentSaved -= AppointmentSaved;
        };
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog.
    /// </summary>
    private void AppointmentSaved(object? sender, EventArgs e) => DialogResult = true;

    private void CancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}

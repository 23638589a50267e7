/*
 * Bridges the PasswordBox, whose password cannot be bound, to the view model. Typed text is copied
 * into Password, and when the model empties Password the box is cleared. The subscription follows
 * the DataContext.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
namespace NorvoVan.App;
public partial class CommunicationsView : UserControl
{
    public CommunicationsView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is CommunicationsViewModel old) old.PropertyChanged -= PasswordCleared;
            if (e.NewValue is CommunicationsViewModel vm) vm.PropertyChanged += PasswordCleared;
        };
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is CommunicationsViewModel vm) vm.Password = PasswordInput.Password;
    }

    private void PasswordCleared(object? sender, PropertyChangedEventArgs e)
    {
        // Clearing raises PasswordChanged, which writes the empty text back; the length check
        // stops clearing a box that is already empty.
        if (e.PropertyName == nameof(CommunicationsViewModel.Password) && sender is CommunicationsViewModel { Password: "" } && PasswordInput.Password.Length > 0) PasswordInput.Clear();
    }
}

/*
 * Wraps one attention item for display on a card, exposing its text and commands to open it or
 * snooze it. The caller supplies the open and snooze callbacks, and the card only works out
 * durations and passes the item on. The date option shows a modal picker owned by the main window
 * and turns the picked day into a delay until 9:00 on that day.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvoVan.Core;

namespace NorvoVan.App;

public sealed class AttentionCardViewModel
{
    private readonly AttentionItem item;
    private readonly OfficeAutomationLevel automation;

    public AttentionCardViewModel(AttentionItem item, Func<AttentionItem, Task> open, Func<AttentionItem, TimeSpan, Task> snooze, OfficeAutomationLevel automation)
    {
        this.item = item;
        this.automation = automation;
        OpenCommand = new RelayCommand(async _ => await open(item));
        // Each fixed snooze passes a span counted from now: four hours, one day or seven days.
        SnoozeTodayCommand = new RelayCommand(async _ => await snooze(item, TimeSpan.FromHours(4)));
        SnoozeTomorrowCommand = new RelayCommand(async _ => await snooze(item, TimeSpan.FromDays(1)));
        SnoozeWeekCommand = new RelayCommand(async _ => await snooze(item, TimeSpan.FromDays(7)));
        // Snoozing to a date calls nothing when the dialog is cancelled or no date is chosen.
        SnoozeDateCommand = new RelayCommand(async _ =>
        {
            var duration = ChooseDate();
            if (duration is not null)
            {
                await snooze(item, duration.Value);
            }
        });
    }

    public string Title => item.Title;
    public string Message => item.Message;

    /// <summary>
    /// The handled label appears only for office-can-handle items when automation handles routine
    /// admin; otherwise the item's own label is used, or Review when it is null.
    /// </summary>
    public string ActionLabel => item.Category == AttentionCategory.OfficeCanHandle && automation == OfficeAutomationLevel.HandleRoutineAdmin
        ? "Office is handling this"
        : item.ActionLabel ?? "Review";

    public string Why => item.Why;
    public ICommand OpenCommand { get; }
    public ICommand SnoozeTodayCommand { get; }
    public ICommand SnoozeTomorrowCommand { get; }
    public ICommand SnoozeWeekCommand { get; }
    public ICommand SnoozeDateCommand { get; }

    private static TimeSpan? ChooseDate()
    {
        var picker = new DatePicker
        {
            SelectedDate = DateTime.Today.AddDays(1),
            Margin = new Thickness(12)
        };
        var confirm = new Button { Content = "Snooze until this date", Margin = new Thickness(12), IsDefault = true };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Choose when this item should return", Margin = new Thickness(12, 12, 12, 0) });
        panel.Children.Add(picker);
        panel.Children.Add(confirm);

        var window = new Window
        {
            Title = "Snooze",
            Content = panel,
            Width = 340,
            Height = 190,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current?.MainWindow,
            ResizeMode = ResizeMode.NoResize
        };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        confirm.Click += (_, _) =>
        {
            window.DialogResult = true;
        };
        // Closing the window any other way leaves ShowDialog not true, so no span is returned.
        if (window.ShowDialog() != true || picker.SelectedDate is not { } date)
        {
            return null;
        }

        // Aims at 9:00 local time on the picked day; picking tomorrow when it is now 15:00 gives
        // 18 hours, and a target already reached becomes one minute.
        var due = date.Date.AddHours(9) - DateTime.Now;
        return due <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : due;
    }
}

/*
 * Item view models for the Settings page. DepartmentChoice holds a department's on/off choice and
 * never lets a mandatory one go off. AddonChoiceViewModel wraps a fixed snapshot of an add-on's
 * status and hands its toggle, retry and open actions to callbacks supplied by its creator.
 */
using System.Windows.Input;
using NorvoVan.Core;

namespace NorvoVan.App;

/// <summary>One department on the Settings page; mandatory ones stay on.</summary>
public sealed class DepartmentChoice(DepartmentDefinition definition, bool enabled) : ViewModelBase
{
    private bool isEnabled = definition.IsMandatory || enabled;
    public DepartmentDefinition Definition { get; } = definition;
    public bool IsMandatory => Definition.IsMandatory;
    /// <summary>
    /// A mandatory department turns any assigned value into true. Unchecking it therefore leaves
    /// the field as it was, and Set raises no notification.
    /// </summary>
    public bool IsEnabled { get => isEnabled; set => Set(ref isEnabled, IsMandatory || value); }
}

public sealed record LicenceProductViewModel(string Name, string State);

/// <summary>One add-on on the Settings page: its status, an on/off toggle, Retry and Open.</summary>
public sealed class AddonChoiceViewModel : ViewModelBase
{
    private readonly AddonStatus status;
    private readonly Func<bool, Task> setEnabled;
    private bool enabled;

    public AddonChoiceViewModel(AddonStatus status, Func<bool, Task> setEnabled, Func<Task> retry, Func<string, Task> open)
    {
        this.status = status; this.setEnabled = setEnabled; enabled = status.Enabled;
        RetryCommand = new RelayCommand(async _ => await retry());
        // Open is available only when the status snapshot said the add-on was enabled. Flipping
        // Enabled on this object does not change that.
        OpenCommand = new RelayCommand(async _ => await open(status.Id), _ => status.Enabled);
    }

    public string Id => status.Id;
    public string Name => status.Name;
    public string Description => status.Description;
    public string Version => status.Version;
    public AddonLifecycleState State => status.State;
    public string CustomerStatus => status.CustomerStatus;
    public bool Entitled => status.Entitled;
    public bool DevelopmentOnly => status.DevelopmentOnly;
    public string? SafeErrorCode => status.SafeErrorCode;
    /// <summary>
    /// The callback runs only when the value really changed, and its task is not awaited.
    /// </summary>
    public bool Enabled { get => enabled; set { if (Set(ref enabled, value)) _ = setEnabled(value); } }
    public ICommand RetryCommand { get; }
    public ICommand OpenCommand { get; }
}

/*
 * Backs a view that stores and lists local test records through the injected add-on manager.
 * InitializeAsync has to run once to fill Records; after that, AddCommand stores a record labelled
 * with Label and reloads. Refresh reloads the list and raises change notices for RecordCount and
 * WorkerStatus, because they are computed and have no setters to do so.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using NorvoVan.Core;

namespace NorvoVan.App;

public sealed class DevelopmentAddonViewModel : ViewModelBase
{
    private readonly IAddonManager _addons;
    private string _label, _message;
    public DevelopmentAddonViewModel(IAddonManager addons)
    {
        _addons = addons;
        _label = "Test record";
        _message = "Running locally. No network is required.";
    }
    public ObservableCollection<AddonDataRecord> Records { get; } = [];
    public string Label { get => _label; set => Set(ref _label, value); }
    public string Message { get => _message; set => Set(ref _message, value); }
    public string RecordCount => $"{Records.Count} local test record(s)";
    public string WorkerStatus =>
        _addons.RunningWorkerCount > 0 ? "Running (idle)" : "Stopped";
    /// <summary>
    /// Reading AddCommand builds a new command each time. An exception from either the add or the
    /// reload ends up in Message and a message box, so a stored record whose reload failed still
    /// reports the error.
    /// </summary>
    public ICommand AddCommand => new RelayCommand(async _ =>
    {
        try
        {
            await _addons.AddDevelopmentRecordAsync(Label);
            await Refresh();
            Message = "Test record stored in the encrypted Office workspace.";
        }
        catch (Exception ex)
        {
            Message = ex.Message;
            MessageBox.Show(ex.Message, "Development Test Add-on");
        }
    });
    public async Task InitializeAsync() => await Refresh();
    private async Task Refresh()
    {
        // The list is cleared and refilled from at most 200 queried records, so it is briefly
        // empty during each reload.
        Records.Clear();
        foreach (var record in await _addons.QueryDevelopmentRecordsAsync(200)) Records.Add(record);
        Changed(nameof(RecordCount));
        Changed(nameof(WorkerStatus));
    }
}

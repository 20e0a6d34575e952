/*
 * Backs the settings page by exposing the shared session state and the update view model, keeping
 * the API key in sync with AppConfig, and letting the user pick an output folder through a picker
 * that the shell supplies. The section flags are derived from State.SettingsSection, so the
 * constructor re-raises them whenever that property changes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.App.State;

namespace MeetingBuddy.App.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    public RecordingSessionState State { get; }
    public UpdateViewModel Update { get; }

    public bool IsGeneral => State.SettingsSection == SettingsSection.General;
    public bool IsPerformance => State.SettingsSection == SettingsSection.Performance;
    public bool IsUpdates => State.SettingsSection == SettingsSection.Updates;

    /// <summary>Injected by the shell; returns the chosen folder path.</summary>
    public Func<Task<string?>>? PickFolderAsync { get; set; }

    public SettingsViewModel(RecordingSessionState state, UpdateViewModel update)
    {
        State = state;
        Update = update;
        _apiKey = AppConfig.ApiKey;
        State.PropertyChanged += (_, e) =>
        {
            // Without these notifications, views bound to the section flags would keep showing the
            // old section.
            if (e.PropertyName == nameof(RecordingSessionState.SettingsSection))
            {
                OnPropertyChanged(nameof(IsGeneral));
                OnPropertyChanged(nameof(IsPerformance));
                OnPropertyChanged(nameof(IsUpdates));
            }
        };
    }

    [ObservableProperty] private string _apiKey;
    [ObservableProperty] private bool _revealApiKey;

    /// <summary>
    /// Each change is saved at once; the constructor sets the field rather than the property, so
    /// loading the key does not trigger a save.
    /// </summary>
    partial void OnApiKeyChanged(string value) => AppConfig.SaveApiKey(value);

    [RelayCommand]
    private async Task BrowseFolder()
    {
        // Does nothing until the shell has set PickFolderAsync.
        if (PickFolderAsync is null) return;
        var path = await PickFolderAsync();
        // A null result leaves OutputFolder unchanged.
        if (path is not null) State.OutputFolder = path;
    }

    [RelayCommand]
    private static void OpenApiKeyHelp()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://console.anthropic.com/settings/keys")
            { UseShellExecute = true });
        }
        catch
        {
            // no handler registered
        }
    }
}

/*
 * Lists saved meetings from the output folder held in shared session state, newest first. Each
 * MeetingInfo is wrapped in a MeetingRow that exposes display-ready text. Loading starts on each
 * navigation to the page or on Refresh. It reports progress and errors through IsLoading and
 * StatusText.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingBuddy.App.State;
using MeetingBuddy.Core.Library;

namespace MeetingBuddy.App.ViewModels;

public sealed class MeetingRow
{
    private readonly MeetingInfo _m;

    public MeetingRow(MeetingInfo m)
    {
        _m = m;
    }

    public string Title => _m.Title;
    public string FolderPath => _m.FolderPath;
    public DateTimeOffset StartedAt => _m.StartedAt;
    /// <summary>
    /// -1 marks an unknown duration. A 90-second meeting yields 90.
    /// </summary>
    public double DurationSeconds => _m.Duration?.TotalSeconds ?? -1;
    public long SizeBytes => _m.SizeBytes;

    // Pre-formatted cell text, so the DataGrid doesn't need fragile converter bindings.
    public string DateText => _m.StartedAt.ToString("yyyy-MM-dd");
    public string TimeText => _m.StartedAt.ToString("HH:mm:ss");
    public string DurationText => MeetingFormatting.FormatDuration(_m.Duration);
    public string SizeText => MeetingFormatting.FormatSize(_m.SizeBytes);
}

public partial class MeetingsViewModel : ViewModelBase, INavigationAware
{
    private readonly RecordingSessionState _state;

    public ObservableCollection<MeetingRow> Meetings { get; } = new();

    [ObservableProperty] private string _statusText = "Loading…";
    [ObservableProperty] private bool _isLoading;

    public MeetingsViewModel(RecordingSessionState state)
    {
        _state = state;
    }

    /// <summary>
    /// Fire-and-forget; LoadAsync catches its own exceptions into StatusText.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    public async Task LoadAsync()
    {
        // Read once before the await so the status message names the folder that was actually
        // listed.
        var folder = _state.OutputFolder;
        IsLoading = true;
        StatusText = "Loading…";

        try
        {
            // Listing runs on the thread pool. The collection is cleared only after it succeeds,
            // so a failure keeps the previous rows.
            var meetings = await Task.Run(() => MeetingLibrary.List(folder));

            Meetings.Clear();
            foreach (var m in meetings.OrderByDescending(m => m.StartedAt))
                Meetings.Add(new MeetingRow(m));

            StatusText = Meetings.Count == 0
                ? $"No meetings found in {folder}"
                : $"{Meetings.Count} meeting(s) in {folder}  •  double-click a row to open its folder";
        }
        catch (Exception ex)
        {
            StatusText = $"Couldn't read meetings: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}

using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.App.Update;

namespace MeetingBuddy.App.ViewModels;

/// <summary>
/// One-click updates: check, download the installer in the background,
/// launch it on request and hand off to the app's shutdown.
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _service;
    private readonly DispatcherTimer _timer;
    private UpdateInfo? _pending;
    private string? _setupPath;

    public UpdateViewModel(UpdateService service)
    {
        _service = service;
        _autoUpdate = AppConfig.AutoUpdate;
        StatusText = "Current version " + CurrentVersionText + ".";

        // The timer ticks every 6 hours, but RunDailyCheckAsync still allows only one check per 24
        // hours, so a check lands within 6 hours of becoming due.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _timer.Tick += async (_, _) => await RunDailyCheckAsync();
        _timer.Start();
    }

    /// <summary>The header indicator text; empty when no update is available.</summary>
    public string AvailableText =>
        IsUpdateAvailable
            ? $"New Version Available (v{LatestVersionText}, current version is {CurrentVersionText})"
            : string.Empty;

    public string CurrentVersionText => _service.CurrentText;

    /// <summary>Set by the shell to the app's shutdown action.</summary>
    public Action? RequestShutdown { get; set; }

    // -- Automatic check --------------------------------------------------------

    public async Task RunDailyCheckAsync(bool force = false)
    {
        // With auto-update off, even a forced call returns here; the manual button goes to
        // CheckCoreAsync directly.
        if (!AutoUpdate) return;

        // At most one automatic check per 24 hours unless forced.
        if (!force && DateTimeOffset.Now - AppConfig.LastUpdateCheck < TimeSpan.FromHours(24)) return;

        await CheckCoreAsync();
    }

    // -- Check ------------------------------------------------------------------

    [RelayCommand]
    private Task CheckNow() => CheckCoreAsync();

    [ObservableProperty] private bool _autoUpdate;

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private bool _isInstalling;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AvailableText))]
    private bool _isUpdateAvailable;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AvailableText))]
    private string? _latestVersionText;

    [ObservableProperty] private string? _releaseNotes;

    private async Task CheckCoreAsync()
    {
        // Guards against overlapping checks from the timer, the toggle and the button.
        if (IsChecking) return;
        IsChecking = true;
        StatusText = "Checking for updates…";
        try
        {
            var info = await _service.CheckAsync();
            // Saved only after a successful call, so a failed check is tried again at the next
            // tick.
            AppConfig.SaveLastUpdateCheck(DateTimeOffset.Now);

            if (info is null)
            {
                IsUpdateAvailable = false;
                _pending = null;
                StatusText = "You're up to date (v" + CurrentVersionText + ").";
                return;
            }

            _pending = info;
            LatestVersionText = info.VersionText;
            ReleaseNotes = info.Notes;
            IsUpdateAvailable = true;
            // Set after IsUpdateAvailable is true, otherwise AvailableText would still be empty.
            StatusText = AvailableText;

            // An earlier version's installer is dropped, so _setupPath may be null when Install
            // runs; InstallNow then downloads itself.
            _setupPath = null;
            _ = DownloadInBackgroundAsync(info); // fire-and-forget; Install uses it when ready
        }
        catch (Exception ex)
        {
            StatusText = "Couldn't check for updates: " + ex.Message;
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>Download the installer up front so the click is instant. Failure
    /// here just means the click does the work instead — never an error state.</summary>
    private async Task DownloadInBackgroundAsync(UpdateInfo info)
    {
        try
        {
            // A check that finds an update again restarts this download; only the download of the
            // release still pending sets _setupPath.
            var path = await _service.DownloadAsync(info);
            if (info == _pending) _setupPath = path;
        }
        catch
        {
            _setupPath = null;
        }
    }

    // -- Install ----------------------------------------------------------------

    [RelayCommand]
    private async Task InstallNow()
    {
        // _pending is set only by a check that found an update; IsInstalling stops a second click
        // from launching twice.
        if (_pending is null || IsInstalling) return;
        IsInstalling = true;
        try
        {
            // Covers a background download that failed or hasn't finished yet.
            if (_setupPath is null)
            {
                StatusText = "Downloading the new version…";
                _setupPath = await _service.DownloadAsync(_pending);
            }
            StatusText = "Starting the installer…";

            _service.LaunchInstaller(_setupPath);

            // Hand off to the app's own shutdown path.
            RequestShutdown?.Invoke();
        }
        catch (Exception ex)
        {
            StatusText = "Install failed: " + ex.Message;
        }
        finally
        {
            IsInstalling = false;
        }
    }

    // -- Settings ---------------------------------------------------------------

    partial void OnAutoUpdateChanged(bool value)
    {
        AppConfig.SaveAutoUpdate(value);
        // Turning auto-update on checks right away, still limited by the 24-hour rule.
        if (value) _ = RunDailyCheckAsync();
    }
}

using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.App.MaxAccuracy;
using MeetingBuddy.App.State;
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Models;
using MeetingBuddy.Core.Recording;
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.App.ViewModels;

/// <summary>
/// Drives the Record screen: device selection, start/stop, elapsed timer, live level meters and the
/// in-progress transcript preview.
/// </summary>
public partial class RecordViewModel : ViewModelBase
{
    private readonly MeetingRecorder _recorder;
    private readonly ISummaryService _summary;
    private readonly IMeetingDetector? _detector;
    private readonly DispatcherTimer _timer;      // updates the elapsed display once a second
    private readonly DispatcherTimer _meterTimer; // smooths and decays the level meters ~20×/s
    private double _micRaw;                       // most recent raw peak for each source
    private double _spkRaw;
    private DateTimeOffset _startedAt;
    private DateTimeOffset _pausedAt;
    private MeetingSession? _lastSession;
    private bool _autoStarted; // this recording was started by detection, so it may be auto-stopped
    private const string WatchingStatus = "Watching for meetings…";
    private bool _revertingQuality;
    [ObservableProperty] private AudioDeviceInfo? _selectedInput;
    [ObservableProperty] private AudioDeviceInfo? _selectedOutput;
    [ObservableProperty] private string? _meetingTitle;
    [ObservableProperty] private double _micLevel;
    [ObservableProperty] private double _speakerLevel;
    [ObservableProperty] private bool _isCleaningUp;
    [ObservableProperty] private double _cleanupPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActivelyRecording))]
    private bool _isPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSummarize))]
    [NotifyCanExecuteChangedFor(nameof(GenerateSummaryCommand))]
    private bool _hasResult;

    [ObservableProperty] private string? _resultText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSummarize))]
    [NotifyCanExecuteChangedFor(nameof(GenerateSummaryCommand))]
    private bool _isSummarizing;

    /// <summary>
    /// The accuracy/speed trade-off chosen for transcription. Shared with the File screen (via
    /// <see cref="RecordingSessionState"/>) and respected for every recording start, including one
    /// the detector starts automatically.
    /// </summary>
    public RecordingSessionState State { get; }

    /// <summary>The choices offered in the quality dropdown.</summary>
    public IReadOnlyList<QualityOption> QualityOptions => QualityOption.All;

    /// <summary>
    /// Called when the user picks a quality whose engine hasn't been set up yet. Should set it up and
    /// report whether it succeeded; when it didn't, the quality choice is reverted rather than left
    /// pointing at an engine that isn't there.
    /// </summary>
    public Func<Task<bool>>? EnsureProvisionedAsync { get; set; }

    /// <summary>
    /// Fires when the transcript preview should auto-scroll to its end because its content changed
    /// (a line was added, grew, was promoted to its finalized text, or the transcript was rebuilt) —
    /// the window wires this to its ScrollViewer.
    /// </summary>
    public event EventHandler? ScrollToEndRequested;

    public bool CanStart => State.CanStart;
    public bool CanStop => State.CanStop;
    /// <summary>
    /// Pause and resume share the enabled state of Stop, so they are only available while a
    /// recording is under way.
    /// </summary>
    public bool CanPauseResume => State.CanStop;
    public bool CanSummarize => HasResult && !IsSummarizing;

    /// <summary>True while a recording is in progress and not paused — drives the PAUSED chip.</summary>
    public bool IsActivelyRecording => State.IsRecording && !IsPaused;

    // Open (interim) paragraph per speaker source, so a growing interim line updates in place instead
    // of appearing once per update.
    private readonly Dictionary<SpeakerSource, TranscriptParagraph> _interim = new();

    public ObservableCollection<AudioDeviceInfo> InputDevices { get; } = new();
    public ObservableCollection<AudioDeviceInfo> OutputDevices { get; } = new();

    /// <summary>Turns shown in the preview: consecutive runs by speaker, each with its paragraphs.</summary>
    public ObservableCollection<TranscriptTurn> Turns { get; } = new();

    [ObservableProperty] private string _yourName = "Me";
    [ObservableProperty] private string _theirName = "Them";

    /// <summary>
    /// True when meetings from the chosen source(s) are detected and recorded automatically.
    /// Persisted to <see cref="AppConfig"/> so it survives a restart. Turning it off mid-run stops the
    /// detector without ending a manually started session.
    /// </summary>
    [ObservableProperty] private bool _autoRecord;

    private static readonly IBrush MeBrush = new SolidColorBrush(Color.Parse("#3B6FE8"));                  // blue
    private static readonly IBrush ThemBrush = new SolidColorBrush(Color.Parse("#E8743B"));                // orange
    private static readonly IBrush[] SpeakerBrushes =
    {
        new SolidColorBrush(Color.Parse("#E8743B")), // orange
        new SolidColorBrush(Color.Parse("#43A047")), // green
        new SolidColorBrush(Color.Parse("#8E55D6")), // purple
        new SolidColorBrush(Color.Parse("#D4537E")), // pink
        new SolidColorBrush(Color.Parse("#00897B")), // teal
        new SolidColorBrush(Color.Parse("#C0853A")), // amber
    };

    // Cleanup progress: 0-100 progress bar, and a status line describing what the pipeline is doing.
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private string _elapsedText = "00:00:00";
    [ObservableProperty] private string _cleanupStatus = "";

    public RecordViewModel(RecordingSessionState state, ISummaryService summary, IMeetingDetector? detector = null)
    {
        State = state;
        _recorder = state.Recorder;
        _summary = summary;
        _detector = detector;
        _autoRecord = AppConfig.AutoRecord;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => ElapsedText = (DateTimeOffset.Now - _startedAt).ToString(@"hh\:mm\:ss");

        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _meterTimer.Tick += MeterTick;

        _recorder.AudioLevel += OnAudioLevel;
        _recorder.SegmentAdded += OnSegmentAdded;
        _recorder.StateChanged += OnStateChanged;
        _recorder.TranscriptFinalized += OnTranscriptFinalized;
        _recorder.CleanupCompleted += OnCleanupCompleted;
        _recorder.PausedChanged += OnPausedChanged;
        _recorder.CleanupProgressChanged += OnCleanupProgress;

        State.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RecordingSessionState.CanStart) or nameof(RecordingSessionState.CanStop))
            {
                StartCommand.NotifyCanExecuteChanged();
                StopCommand.NotifyCanExecuteChanged();
                PauseResumeCommand.NotifyCanExecuteChanged();
            }
            if (e.PropertyName == nameof(RecordingSessionState.IsRecording))
                OnPropertyChanged(nameof(IsActivelyRecording));
            if (e.PropertyName == nameof(RecordingSessionState.SelectedQuality))
                _ = EnsureQualityProvisionedAsync();
        };

        if (_detector is not null)
        {
            // Detector events can arrive off the UI thread. They are posted so the handlers can
            // touch bound properties and commands.
            _detector.MeetingStarted += (_, e) => Dispatcher.UIThread.Post(() => OnMeetingDetected(e.AppName));
            _detector.MeetingStopped += (_, _) => Dispatcher.UIThread.Post(OnMeetingEnded);
        }

        LoadDevices();

        if (_autoRecord && _detector is not null)
        {
            _detector.Start();
            StatusText = WatchingStatus;
        }
    }

    /// <summary>
    /// Confirms the external engine a quality needs is set up before accepting it. If it isn't, runs the
    /// click-to-install flow; if that's declined or fails, drops back to the Good preset rather than
    /// leaving the selection pointing at an engine that isn't there — which would otherwise only surface
    /// as an error the next time a recording starts.
    /// </summary>
    private async Task EnsureQualityProvisionedAsync()
    {
        // Writing SelectedQuality below raises PropertyChanged again and would re-enter this
        // method. The flag keeps that nested call from running the check a second time while the
        // revert is in progress.
        if (_revertingQuality) return;
        if (!State.SelectedQuality.Value.UsesSidecar()) return;
        if (new SidecarProvisioner().IsProvisioned) return;
        if (EnsureProvisionedAsync is null) return;

        if (!await EnsureProvisionedAsync())
        {
            _revertingQuality = true;
            // First() depends on QualityOption.All containing a Good entry; if it didn't,
            // this would throw inside a fire-and-forget task.
            State.SelectedQuality = QualityOption.All.First(o => o.Value == TranscriptionQuality.Good);
            _revertingQuality = false;
        }
    }

    /// <summary>The detector reports a meeting starting. Only act when this screen can start right now.</summary>
    private void OnMeetingDetected(string appName)
    {
        // Ignores a detection while a recording is already running or busy, and while auto-record
        // is off. A detection is also dropped if the detector fires after auto-record was turned
        // off.
        if (!AutoRecord || !CanStart) return;
        _autoStarted = true;
        StatusText = $"{appName} call detected. Recording…";
        // Auto-named with the call's name; fire-and-forget.
        _ = StartCoreAsync($"{appName} meeting");
    }

    /// <summary>The detector reports the meeting ending. Stop only if we started the recording.</summary>
    private void OnMeetingEnded()
    {
        // Stops only recordings this screen started from detection. A manual recording keeps
        // running when a call ends.
        if (!_autoStarted || !CanStop) return;
        _autoStarted = false;
        StatusText = "Call ended. Finishing recording…";
        _ = StopAsync();
    }

    private void OnSegmentAdded(object? sender, TranscriptSegment seg) =>
        Dispatcher.UIThread.Post(() => AddOrUpdate(seg));

    private void OnTranscriptFinalized(object? sender, IReadOnlyList<TranscriptSegment> segs) =>
        Dispatcher.UIThread.Post(() => RebuildTurns(segs));

    private void OnCleanupProgress(object? sender, CleanupProgress e) =>
        Dispatcher.UIThread.Post(() =>
        {
            // A fraction outside 0..1 is clamped, so the progress bar stays within 0-100.
            CleanupPercent = Math.Clamp(e.Fraction * 100.0, 0, 100);
            // An empty status keeps the previous line, so progress-only updates don't blank the
            // text.
            if (!string.IsNullOrEmpty(e.Status))
                CleanupStatus = e.Status;
        });

    private void OnCleanupCompleted(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            IsCleaningUp = false;
            // Restore the idle status now cleanup is finished, unless a new recording has begun.
            if (AutoRecord && _detector is not null && State.CanStart)
                StatusText = WatchingStatus;
            else if (StatusText == "Cleaning up conversation. Please wait…")
                StatusText = "Ready";
        });

    /// <summary>The status to show when nothing is actively recording or cleaning up.</summary>
    private string IdleStatus() =>
        AutoRecord && _detector is not null ? WatchingStatus : "Ready";

    /// <summary>
    /// Routes a live transcript event into <see cref="Turns"/>. Interim text edits the open paragraph in
    /// place (so a line visibly grows as you speak) without creating a new line per update. A final that
    /// is the same utterance as the open interim simply finalizes it; otherwise it starts a new paragraph
    /// in the right turn.
    /// </summary>
    private void AddOrUpdate(TranscriptSegment seg)
    {
        if (!seg.IsFinal)
        {
            // Growing interim view, per speaker — update the open paragraph in place (no new line per
            // partial).
            if (_interim.TryGetValue(seg.Source, out var open))
            {
                open.Text = seg.Text;
            }
            else
            {
                var p = new TranscriptParagraph(seg.Text, isFinal: false);
                GetOrCreateTurn(seg).Paragraphs.Add(p);
                _interim[seg.Source] = p;
            }
        }
        else if (_interim.Remove(seg.Source, out var promoted))
        {
            // Final for the open line — promote it in place rather than duplicating, wherever its
            // speaker turned out to be (diarization may reassign it to another person).
            var (key, _, _) = SpeakerInfo(seg);
            var owner = Turns.FirstOrDefault(t => t.Paragraphs.Contains(promoted));
            // The open interim paragraph was filed under its source's turn, but the final may
            // carry a diarized speaker. When the keys differ it is moved rather than relabelled,
            // because a turn has one speaker for all its paragraphs.
            if (owner is not null && owner.Key != key)
            {
                owner.Paragraphs.Remove(promoted);
                // An empty turn would leave a speaker header with no text under it. That happens
                // when the moved paragraph was the only one in its turn.
                if (owner.Paragraphs.Count == 0) Turns.Remove(owner);
                GetOrCreateTurn(seg).Paragraphs.Add(new TranscriptParagraph(seg.Text, isFinal: true));
            }
            else
            {
                promoted.Text = seg.Text;
                promoted.IsFinal = true;
            }
        }
        else
        {
            // Final with no corresponding interim for this speaker — append as a finalized paragraph.
            GetOrCreateTurn(seg).Paragraphs.Add(new TranscriptParagraph(seg.Text, isFinal: true));
        }

        // Requested after every kind of update, including an interim line growing in place, so the
        // view keeps following the live text.
        ScrollToEndRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the live lines with the finalized, diarized transcript once a recording stops, in
    /// start-time order.
    /// </summary>
    private void RebuildTurns(IReadOnlyList<TranscriptSegment> segs)
    {
        // A recording started again before the previous session finished transcribing; its pass must
        // not wipe out the live transcript that's building now.
        if (State.IsRecording) return;
        Turns.Clear();
        // The interim map is cleared along with the turns, because its paragraphs would no longer
        // be in any turn.
        _interim.Clear();
        foreach (var seg in segs.OrderBy(s => s.Start))
            GetOrCreateTurn(seg).Paragraphs.Add(new TranscriptParagraph(seg.Text, isFinal: true));
        StatusText = "Speakers identified.";
        ScrollToEndRequested?.Invoke(this, EventArgs.Empty);
    }

    private TranscriptTurn GetOrCreateTurn(TranscriptSegment seg)
    {
        var (key, label, brush) = SpeakerInfo(seg);
        // Only the last turn is reused, so a speaker who comes back after someone else gets a new
        // turn with its own start time. Because of this, Turns keeps the order of speech rather
        // than grouping by person.
        if (Turns.Count > 0 && Turns[^1].Key == key) return Turns[^1];
        var t = new TranscriptTurn(key, label, brush, FormatTime(seg.Start));
        Turns.Add(t);
        return t;
    }

    /// <summary>
    /// The label/colour for a segment's speaker: "Me"/"Them" for the mic/loopback sources, "Speaker N"
    /// (each in its own colour) for diarized regions, or "Them" when diarization is off. This is what
    /// lets a conversation through the speakers alternate between people.
    /// </summary>
    private (string Key, string Label, IBrush Brush) SpeakerInfo(TranscriptSegment seg)
    {
        if (seg.Source == SpeakerSource.Me)
            return ("me", string.IsNullOrWhiteSpace(YourName) ? "Me" : YourName!, MeBrush);
        if (seg.Speaker is { } n)
        {
            // Folds a speaker index into 0..5 even when it is negative: with 6 brushes, n = -1
            // gives ((-1 % 6) + 6) % 6 = 5, and n = 7 gives 1. A plain n % 6 would give -1 for n =
            // -1 and index out of range.
            var idx = ((n % SpeakerBrushes.Length) + SpeakerBrushes.Length) % SpeakerBrushes.Length;
            // The key is built from n rather than the folded index, so speakers 0 and 6 share a
            // colour but still form separate turns. The label is one-based, so n = 0 shows as
            // "Speaker 1".
            return ($"spk{n}", $"Speaker {n + 1}", SpeakerBrushes[idx]);
        }
        return ("them", string.IsNullOrWhiteSpace(TheirName) ? "Them" : TheirName!, ThemBrush);
    }

    private static string FormatTime(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");

    // A change raised on the UI thread applies at once: posted, it would land after what the
    // caller sets next, e.g. after a failed start's "Couldn't start" status.
    private void OnStateChanged(object? sender, RecorderState state)
    {
        if (Dispatcher.UIThread.CheckAccess()) ApplyState(state);
        else Dispatcher.UIThread.Post(() => ApplyState(state));
    }

    private void ApplyState(RecorderState state)
    {
        switch (state)
        {
            case RecorderState.Initializing:
                State.IsBusy = true;
                State.IsRecording = false;
                StatusText = "Preparing transcription model…";
                break;
            case RecorderState.Recording:
                State.IsBusy = false;
                State.IsRecording = true;
                IsPaused = false;
                // Takes the session's own start time when there is one, so the timer counts from
                // when capture began rather than from when this event reached the UI thread.
                _startedAt = _recorder.CurrentSession?.StartedAt ?? DateTimeOffset.Now;
                ElapsedText = "00:00:00";
                _timer.Start();
                _meterTimer.Start();
                StatusText = RecordingStatus();
                break;
            case RecorderState.Stopping:
                // Stop dropped: audio is flushed, now transcribing the tail. Lock the controls.
                State.IsBusy = true;
                _timer.Stop(); // freeze the elapsed readout at the final length
                StatusText = "Finishing up…";
                break;
            case RecorderState.Idle:
                State.IsBusy = false;
                State.IsRecording = false;
                IsPaused = false;
                // Clears the auto-start flag on every return to Idle. Without this, a detector
                // "ended" event could stop a later recording that was started by hand.
                _autoStarted = false;
                _timer.Stop();
                _meterTimer.Stop();
                MicLevel = 0;
                SpeakerLevel = 0;
                _micRaw = 0;
                _spkRaw = 0;
                // Final status (incl. any cleanup note) is set by the caller once the session completes.
                break;
        }
    }

    private void OnPausedChanged(object? sender, bool paused) =>
        Dispatcher.UIThread.Post(() =>
        {
            IsPaused = paused;
            if (paused)
            {
                _pausedAt = DateTimeOffset.Now;
                _timer.Stop();
                StatusText = "Recording paused.";
            }
            else
            {
                // Shift the start forward by the paused span so the elapsed timer excludes the gap.
                _startedAt += DateTimeOffset.Now - _pausedAt;
                _timer.Start();
                StatusText = RecordingStatus();
            }
        });

    private static string RecordingStatus() => "Recording in progress.";

    // A ProgressBar snaps to each new level value, which reads as jumpy. Record the latest reading
    // per source here and smooth it on the meter timer below instead, with a faster attack than
    // release so the bar jumps up to a peak promptly but glides back down between utterances.
    private void OnAudioLevel(object? sender, AudioLevel e)
    {
        if (e.Source == SpeakerSource.Me) _micRaw = e.Level;
        else _spkRaw = e.Level;
    }

    private void MeterTick(object? sender, EventArgs e)
    {
        MicLevel = Ease(MicLevel, _micRaw);
        SpeakerLevel = Ease(SpeakerLevel, _spkRaw);
        // Decay the raw value so the bar falls back towards zero between readings rather than
        // holding a stale level.
        _micRaw *= 0.8;
        _spkRaw *= 0.8;
    }

    // Move `current` a fraction of the way toward `target`: faster going up (so a real audio
    // peak registers immediately) than going down (so the bar glides rather than dropping).
    private static double Ease(double current, double target) =>
        current + (target - current) * (target > current ? 0.5 : 0.25);

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task StartAsync() => StartCoreAsync(null);

    /// <summary>
    /// Shared by a manual start (<paramref name="autoTitle"/> null) and a detected meeting
    /// (<paramref name="autoTitle"/> = "AppName meeting"): resets the transcript, applies the compute
    /// settings to transcription, then starts the recorder.
    /// </summary>
    private async Task StartCoreAsync(string? autoTitle)
    {
        // Clears the previous result before starting, so the old transcript and "Saved to" text
        // don't sit next to a new recording.
        Turns.Clear();
        _interim.Clear();
        HasResult = false;
        ResultText = null;
        IsCleaningUp = false;

        // CPU/GPU controls the transcription engines' compute backend; persisted so the next launch
        // keeps it.
        TranscriptionRuntime.UseGpu(State.UseGpu);
        // Percentages become fractions, so 75% becomes 0.75.
        ResourceLimits.CpuFraction = State.CpuPercent / 100.0;
        ResourceLimits.GpuFraction = State.GpuPercent / 100.0;
        AppConfig.SaveTranscriptionPreferences(
            State.SelectedQuality.Value, State.UseGpu, (int)State.CpuPercent, (int)State.GpuPercent);

        // A title the user typed wins over the auto title. A manual start with a blank title
        // passes null, and the recorder then picks its own name.
        var title = string.IsNullOrWhiteSpace(MeetingTitle) ? autoTitle : MeetingTitle;
        var options = new CaptureOptions
        {
            OutputFolder = State.OutputFolder,
            Title = string.IsNullOrWhiteSpace(title) ? null : title,
            InputDeviceId = SelectedInput?.Id,
            OutputDeviceId = SelectedOutput?.Id,
            MeLabel = string.IsNullOrWhiteSpace(YourName) ? null : YourName,
            ThemLabel = string.IsNullOrWhiteSpace(TheirName) ? null : TheirName,
            // Carried into transcription and cleanup.
            Quality = State.SelectedQuality.Value,
        };
        // Starting sets up capture and loads the transcription model, which can take seconds.
        try
        {
            await _recorder.StartAsync(options);
        }
        catch (Exception ex)
        {
            // No later event distinguishes a failed start from one still in progress, so don't leave
            // the buttons stuck down — and say what went wrong rather than falling back to "Ready".
            State.IsBusy = false;
            // Resets the flags the Initializing state may already have set. Otherwise CanStart could
            // stay false after a failed start.
            State.IsRecording = false;
            StatusText = "Couldn't start: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
    {
        try
        {
            var session = await _recorder.StopAsync();
            _lastSession = session;
            ResultText = $"Saved to {session.OutputFolder}";
            HasResult = true;
            // Cleanup runs only when the recorder has it enabled. Otherwise the idle status is
            // shown straight away.
            if (_recorder.CleanupEnabled)
            {
                // Cleanup runs in the background — start at zero; the OnCleanupCompleted handler
                // restores the idle status when it finishes.
                CleanupPercent = 0;
                CleanupStatus = "Starting cleanup…";
                IsCleaningUp = true;
                StatusText = "Cleaning up conversation. Please wait…";
            }
            else
            {
                StatusText = IdleStatus();
            }
        }
        catch (Exception ex)
        {
            StatusText = "Error while stopping: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPauseResume))]
    private void PauseResume()
    {
        if (_recorder.IsPaused) _recorder.Resume();
        else _recorder.Pause();
    }

    [RelayCommand(CanExecute = nameof(CanSummarize))]
    private async Task GenerateSummaryAsync()
    {
        var session = _lastSession;
        // Summarizing needs a finished session with a transcript file still on disk. Before any
        // stop, _lastSession is null, so this branch is taken.
        if (session?.TranscriptWorkingPath is null || !File.Exists(session.TranscriptWorkingPath))
        {
            StatusText = "No transcript to summarize.";
            return;
        }

        IsSummarizing = true;
        StatusText = "Generating summary with Claude…";
        try
        {
            var text = await File.ReadAllTextAsync(session.TranscriptWorkingPath);
            var summary = await _summary.SummarizeAsync(text);
            // Each session folder gets one fixed file name, so summarizing the same session again
            // overwrites the earlier summary.
            var path = Path.Combine(session.OutputFolder, "summary.txt");
            await File.WriteAllTextAsync(path, summary);
            session.SummaryPath = path;
            StatusText = "Summary saved.";
            OpenFile(path);
        }
        catch (Exception ex)
        {
            StatusText = "Summary failed: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so the command can run again after a failure.
            IsSummarizing = false;
        }
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Opens the most specific folder available: the last finished session, then the running
        // one, then the configured output folder.
        var dir = _lastSession?.OutputFolder ?? _recorder.CurrentSession?.OutputFolder ?? State.OutputFolder;
        if (Directory.Exists(dir)) OpenFile(dir);
    }

    [RelayCommand]
    private void RefreshDevices() => LoadDevices();

    private static void OpenFile(string path)
    {
        try
        {
            // UseShellExecute hands the path to the OS, so a file opens in its default app and a
            // folder opens in the file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // nothing to open — fine
        }
    }

    private void LoadDevices()
    {
        InputDevices.Clear();
        foreach (var d in _recorder.GetInputDevices()) InputDevices.Add(d);
        OutputDevices.Clear();
        foreach (var d in _recorder.GetOutputDevices()) OutputDevices.Add(d);

        // Prefers the system default device, then the first device listed. With no devices at all,
        // the selection is null and capture gets a null device id.
        SelectedInput = InputDevices.FirstOrDefault(d => d.IsDefault) ?? InputDevices.FirstOrDefault();
        SelectedOutput = OutputDevices.FirstOrDefault(d => d.IsDefault) ?? OutputDevices.FirstOrDefault();
    }

    /// <summary>
    /// Saves the choice the moment it changes, so the next launch starts with it, and starts or stops
    /// the detector accordingly.
    /// </summary>
    partial void OnAutoRecordChanged(bool value)
    {
        AppConfig.SaveAutoRecord(value);
        if (_detector is null) return;
        if (value)
        {
            _detector.Start();
            // The status is left alone while a recording or cleanup is running, so their messages
            // aren't overwritten.
            if (CanStart) StatusText = WatchingStatus;
        }
        else
        {
            _detector.Stop();
            // Only "Watching" is reset, so a more specific status stays.
            if (CanStart && StatusText == WatchingStatus) StatusText = "Ready";
        }
    }
}

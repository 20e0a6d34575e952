using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using MeetingBuddy.Core.Abstractions;

namespace MeetingBuddy.Platform.Windows.Audio;

/// <summary>
/// Detects a meeting when a known conferencing app starts using the audio of some device
/// (there is an "Active" audio session whose identifier belongs to one of the apps we know).
/// Polls active sessions every ~2 s, requires consecutive hits to confirm (avoids a false positive from
/// a brief Teams/Slack notification sound) and several consecutive polls without the app before declaring the meeting over.
/// </summary>
public sealed class WasapiMeetingDetector : IMeetingDetector
{
    // executable (session process name) -> display name
    private static readonly (string Exe, string Name)[] MeetingApps =
    {
        ("zoom.exe", "Zoom"),
        ("teams.exe", "Microsoft Teams"),
        ("ms-teams.exe", "Microsoft Teams"),
        ("msteams.exe", "Microsoft Teams"),
        ("webexmta.exe", "Webex"),
        ("webex.exe", "Webex"),
        ("ciscocollabhost.exe", "Webex"),
        ("atmgr.exe", "Webex"),
        ("slack.exe", "Slack"),
        ("discord.exe", "Discord"),
        ("gotomeeting.exe", "GoToMeeting"),
        ("bluejeans.exe", "BlueJeans"),
        ("ringcentral.exe", "RingCentral"),
        ("chime.exe", "Amazon Chime"),
    };

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// At the 2 s poll rate, a start is announced about 2 s after the first hit, so one short
    /// notification sound does not count.
    /// </summary>
    internal const int StartConfirmPolls = 2;     // consecutive hits to confirm meeting.
    /// <summary>
    /// An end is announced after four empty polls, about 8 s of silence from the app.
    /// </summary>
    internal const int StopGracePolls = 4;        // consecutive "empty" polls to confirm the end.

    private readonly Func<string?> _probe;        // returns the detected app (or null)
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly object _sync = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Set to 1 while a tick runs; a timer callback that overlaps a slow probe returns at once.
    /// </summary>
    private int _polling; // ensures only one tick at a time
    private bool _meetingActive;
    private int _activeStreak;
    private int _idleStreak;

    public WasapiMeetingDetector()
    {
        _probe = DetectActiveMeetingApp;
    }

    /// <summary>Constructor for tests: injects the "detected app" probe.</summary>
    internal WasapiMeetingDetector(Func<string?> probe)
    {
        _probe = probe;
    }

    public bool IsMonitoring { get; private set; }

    public event EventHandler<MeetingDetectedEventArgs>? MeetingStarted;
    public event EventHandler? MeetingStopped;

    public void Start()
    {
        lock (_sync)
        {
            if (IsMonitoring) return;
            IsMonitoring = true;
            // Clears the state from any earlier session, so a restart does not inherit a
            // half-counted streak.
            _meetingActive = false;
            _activeStreak = 0;
            _idleStreak = 0;
            _timer = new System.Threading.Timer(OnTick, null, TimeSpan.Zero, PollInterval);
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!IsMonitoring) return;
            IsMonitoring = false;
            _timer?.Dispose();
            _timer = null;
            // The meeting flag is cleared without raising MeetingStopped.
            _meetingActive = false;
        }
    }

    private void OnTick(object? _)
    {
        // Exchange returns the old value, so only the caller that changed 0 to 1 goes on.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            // Stop may have run after this tick was queued, or during the slow probe; once it has,
            // the poll is skipped.
            if (!IsMonitoring) return;
            var app = _probe();
            lock (_sync) { if (IsMonitoring) UpdateState(app); }
        }
        catch { /* detection failure must not crash the app */ }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    /// <summary>Executes a poll immediately (for testing without relying on the timer).</summary>
    internal void Step() => UpdateState(_probe());

    /// <summary>Applies a detection state (one poll): consecutive hits confirm meeting; silence ends it.</summary>
    private void UpdateState(string? app)
    {
        if (app is not null)
        {
            _idleStreak = 0;
            _activeStreak++;
            // Fires once per meeting; further hits only raise the streak.
            if (!_meetingActive && _activeStreak >= StartConfirmPolls)
            {
                _meetingActive = true;
                MeetingStarted?.Invoke(this, new MeetingDetectedEventArgs(app));
            }
        }
        else
        {
            // One empty poll resets the start count, so the hits have to be consecutive.
            _activeStreak = 0;
            // Idle polls are counted only after a meeting is confirmed.
            if (_meetingActive)
            {
                _idleStreak++;
                if (_idleStreak >= StopGracePolls)
                {
                    _meetingActive = false;
                    MeetingStopped?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Walks active audio sessions on all output devices; returns the friendly name of the first
    /// known conferencing app that is playing audio, or null.
    /// </summary>
    private string? DetectActiveMeetingApp()
    {
        foreach (var device in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            try
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    // Only sessions that are playing count; apps that are open but silent are
                    // ignored.
                    if (session.State != AudioSessionState.AudioSessionStateActive) continue;

                    string idLower;
                    // The identifier is lowercased to match the lowercase names in MeetingApps; a
                    // session that throws is skipped.
                    try { idLower = (session.GetSessionIdentifier ?? string.Empty).ToLowerInvariant(); } catch { continue; }

                    foreach (var (exe, name) in MeetingApps)
                    {
                        // This is a substring match, so any identifier that contains a listed name
                        // counts.
                        if (idLower.Contains(exe, StringComparison.Ordinal))
                            return name;
                    }
                }
            }
            catch { /* ignore individual device */ }
            finally { device.Dispose(); }
        }
        return null;
    }

    public void Dispose()
    {
        Stop();
        _enumerator.Dispose();
    }
}

/*
 * Contract for monitoring meetings between Start and Stop, raising MeetingStarted with the
 * detected application's name and MeetingStopped when one ends.
 */
namespace MeetingBuddy.Core.Abstractions;

public interface IMeetingDetector : IDisposable
{
    event EventHandler<MeetingDetectedEventArgs>? MeetingStarted;
    event EventHandler? MeetingStopped;
    bool IsMonitoring { get; }
    void Start();
    void Stop();
}

public sealed class MeetingDetectedEventArgs : EventArgs
{
    public string AppName { get; }
    public MeetingDetectedEventArgs(string appName) => AppName = appName;
}

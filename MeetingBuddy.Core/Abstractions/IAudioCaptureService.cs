/*
 * Contract for audio capture: list input and output devices, start with options, receive frames
 * via FrameAvailable, pause and resume, and stop to get a result.
 */
using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Core.Abstractions;

public interface IAudioCaptureService : IAsyncDisposable
{
    bool IsCapturing { get; }

    bool IsPaused { get; }

    IReadOnlyList<AudioDeviceInfo> GetInputDevices();
    IReadOnlyList<AudioDeviceInfo> GetOutputDevices();
    event EventHandler<AudioFrame>? FrameAvailable;

    Task StartAsync(CaptureOptions options, CancellationToken ct = default);
    Task<CaptureResult> StopAsync(CancellationToken ct = default);
    void Pause();
    void Resume();
}

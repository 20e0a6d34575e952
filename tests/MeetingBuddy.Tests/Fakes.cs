/*
 * Test doubles for the audio capture and live transcription interfaces, so recorder tests can
 * decide exactly which audio frames and transcript segments arrive and when. FakeCapture only
 * flips its state flags; the test calls Send to raise FrameAvailable, and can set StopError so
 * that StopAsync fails. FakeTranscription ignores the audio pushed to it and raises
 * SegmentRecognized only when the test calls Say. Every segment it produces is marked final.
 */
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Tests;

/// <summary>A capture service whose frames the test sends itself.</summary>
internal sealed class FakeCapture : IAudioCaptureService
{
    public bool IsCapturing { get; private set; }
    public bool IsPaused { get; private set; }
    public event EventHandler<AudioFrame>? FrameAvailable;
    public IReadOnlyList<AudioDeviceInfo> GetInputDevices() => [];
    public IReadOnlyList<AudioDeviceInfo> GetOutputDevices() => [];

    /// <summary>
    /// Reports capturing at once without touching any device.
    /// </summary>
    public Task StartAsync(CaptureOptions options, CancellationToken ct = default)
    {
        IsCapturing = true;
        return Task.CompletedTask;
    }

    /// <summary>When set, StopAsync fails with it.</summary>
    public Exception? StopError { get; set; }

    public Task<CaptureResult> StopAsync(CancellationToken ct = default)
    {
        // IsCapturing is cleared before StopError is checked, so capture reads as stopped even
        // when the stop fails.
        IsCapturing = false;
        if (StopError is not null) return Task.FromException<CaptureResult>(StopError);
        // A fixed 3-second result with no file path.
        return Task.FromResult(new CaptureResult(null, TimeSpan.FromSeconds(3), DateTimeOffset.Now, DateTimeOffset.Now));
    }

    /// <summary>
    /// Offset holds the end time of the frame; every sample carries the same value, so a test can
    /// find where the frame landed in the saved audio.
    /// </summary>
    public void Send(SpeakerSource source, int samples, double endSeconds, float value = 0.5f) =>
        FrameAvailable?.Invoke(this, new AudioFrame
        {
            Source = source, Samples = Enumerable.Repeat(value, samples).ToArray(),
            Offset = TimeSpan.FromSeconds(endSeconds),
        });

    public void Pause() => IsPaused = true;
    public void Resume() => IsPaused = false;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>A transcription service whose segments the test sends itself.</summary>
internal sealed class FakeTranscription : ITranscriptionService
{
    public event EventHandler<TranscriptSegment>? SegmentRecognized;
    public Task InitializeAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// The audio is dropped; segments come only from Say.
    /// </summary>
    public void Push(AudioFrame frame) { }
    public Task FlushAsync(CancellationToken ct = default) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public void Say(SpeakerSource source, string text, double start, double end) =>
        SegmentRecognized?.Invoke(this, new TranscriptSegment(source, text,
            TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end), isFinal: true));
}

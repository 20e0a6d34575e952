/*
 * Checks MeetingRecorder's state rules and how it stores what arrives, using the fake capture and
 * transcription services and a temporary folder. It covers start and stop refused in the wrong
 * state, a return to Idle after a failed start or stop, and segment ordering in the working
 * transcript. It also checks that their audio is laid out by frame end time with silence in the
 * gaps before it is handed to the batch transcriber.
 */
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Models;
using MeetingBuddy.Core.Recording;

namespace MeetingBuddy.Tests;

public class RecorderRulesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mb-rules-").FullName;
    private readonly FakeCapture _capture = new();
    private readonly FakeTranscription _transcription = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// A new options object is made on each read, so no two starts share one; with no title, the
    /// folder name starts with "meeting_".
    /// </summary>
    private CaptureOptions Options => new() { OutputFolder = _root };

    [Fact]
    public async Task Start_while_recording_and_stop_while_idle_are_refused()
    {
        var recorder = new MeetingRecorder(_capture, _transcription);
        await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StopAsync());

        await recorder.StartAsync(Options);
        await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync(Options));
        Assert.Equal(RecorderState.Recording, recorder.State);

        var session = await recorder.StopAsync();
        Assert.StartsWith("meeting_", Path.GetFileName(session.OutputFolder));
        await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StopAsync());
    }

    [Fact]
    public async Task A_failed_start_returns_to_idle_and_can_start_again()
    {
        var recorder = new MeetingRecorder(_capture, _transcription);
        // A plain file where the output folder should go, so creating the session folder fails
        // with an IOException.
        var blocked = Path.Combine(_root, "file");
        File.WriteAllText(blocked, "");

        await Assert.ThrowsAnyAsync<IOException>(() => recorder.StartAsync(new CaptureOptions { OutputFolder = blocked }));
        Assert.Equal(RecorderState.Idle, recorder.State);
        // No session is kept after a failed start.
        Assert.Null(recorder.CurrentSession);

        await recorder.StartAsync(Options);
        Assert.Equal(RecorderState.Recording, recorder.State);
    }

    [Fact]
    public async Task A_failed_stop_ends_the_session_and_the_recorder_can_start_again()
    {
        var recorder = new MeetingRecorder(_capture, _transcription);
        await recorder.StartAsync(Options);
        var session = recorder.CurrentSession!;
        _capture.StopError = new IOException("The device was unplugged.");

        // The capture's error is passed on to the caller, yet the recorder is expected to be Idle
        // afterwards.
        await Assert.ThrowsAsync<IOException>(() => recorder.StopAsync());
        Assert.Equal(RecorderState.Idle, recorder.State);
        // A segment raised after the failed stop must not reach the old session, so the recorder
        // is no longer listening to transcription.
        _transcription.Say(SpeakerSource.Me, "after the stop", 1, 2);
        Assert.Empty(session.Segments);

        _capture.StopError = null;
        await recorder.StartAsync(Options);
        Assert.Equal(RecorderState.Recording, recorder.State);
    }

    [Fact]
    public async Task Segments_arriving_out_of_order_are_stored_by_start_and_ties_keep_arrival_order()
    {
        var recorder = new MeetingRecorder(_capture, _transcription);
        await recorder.StartAsync(Options);
        _transcription.Say(SpeakerSource.Them, "third", 5, 6);
        _transcription.Say(SpeakerSource.Me, "first", 1, 2);
        // "first" and "second" both start at 1 s; "first" arrived earlier and must stay ahead, so
        // the sort keeps arrival order on ties.
        _transcription.Say(SpeakerSource.Them, "second", 1, 3);
        var session = await recorder.StopAsync();

        Assert.Equal(["first", "second", "third"], session.Segments.Select(s => s.Text));
        var lines = File.ReadAllLines(session.TranscriptWorkingPath!).Where(l => l.StartsWith('[')).ToList();
        Assert.Equal(["[00:00:01] Me: first", "[00:00:01] Them: second", "[00:00:05] Them: third"], lines);
    }

    [Fact]
    public async Task Them_audio_is_padded_with_silence_up_to_each_frame_so_samples_stay_on_time()
    {
        float[]? heard = null;
        var recorder = new MeetingRecorder(_capture, _transcription,
            batchTranscriberFactory: _ => new RecordingBatch(s => heard = s));
        var done = new TaskCompletionSource();
        recorder.CleanupCompleted += (_, _) => done.TrySetResult();
        await recorder.StartAsync(Options);

        // Ends at 0.1 s with 1600 samples at 16 kHz, so it fills samples 0–1599.
        _capture.Send(SpeakerSource.Them, 1600, 0.1);
        _capture.Send(SpeakerSource.Me, 1600, 0.5);       // the microphone is not kept
        _capture.Send(SpeakerSource.Them, 1600, 2.1);     // ends at 2.1 s, so it starts at sample 32000
        // Ends before the previous frame did, yet its 800 samples land after the 33600 already
        // stored, giving 32000 + 1600 + 800 = 34400.
        _capture.Send(SpeakerSource.Them, 800, 2.0);      // a late frame appends at the tail
        await recorder.StopAsync();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.NotNull(heard);
        Assert.Equal(34400, heard!.Length);
        Assert.All(heard[..1600], s => Assert.Equal(0.5f, s));
        // The gap from sample 1600 up to 32000 is silence.
        Assert.All(heard[1600..32000], s => Assert.Equal(0f, s));
        Assert.All(heard[32000..], s => Assert.Equal(0.5f, s));
    }

    /// <summary>
    /// Hands the samples it gets to the test and returns no segments.
    /// </summary>
    private sealed class RecordingBatch(Action<float[]> onAudio) : IBatchTranscriber
    {
        public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(float[] samples, SpeakerSource source,
            IProgress<double>? progress = null, CancellationToken ct = default)
        {
            onAudio(samples);
            return Task.FromResult<IReadOnlyList<TranscriptSegment>>([]);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

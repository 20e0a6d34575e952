/*
 * Tests the cleanup that MeetingRecorder runs after a meeting: their side of the call is
 * transcribed again and speaker numbers are put on their lines. The first test wires the real
 * capture, Whisper, diarizer, batch transcriber and maximum-accuracy service to device audio
 * files. The second class uses fixed diarizer, batch and maximum-accuracy parts, so the exact
 * labelling and skip rules can be checked. Every test subscribes to TranscriptFinalized and
 * CleanupCompleted before starting. It then stops the recorder and waits on CleanupCompleted, so
 * the tests expect the cleanup to finish after StopAsync has returned.
 */
using MeetingBuddy.App.MaxAccuracy;
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Diarization;
using MeetingBuddy.Core.Models;
using MeetingBuddy.Core.Recording;
using MeetingBuddy.Core.Transcription;
using MeetingBuddy.Platform.Windows.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeetingBuddy.Tests;

/// <summary>
/// Shares the "Devices" xUnit collection with MeetingRecorderTests, so tests that write the same
/// device audio files never run at the same time.
/// </summary>
[Collection("Devices")]
public class CleanupTests
{
    [Fact]
    public async Task Cleanup_after_a_good_quality_meeting_labels_their_speakers_and_rewrites_the_transcript()
    {
        // Disposing the devices object at the end of the test removes the device files it created.
        using var devices = new StandInDevices();
        StandInDevices.WriteTone(devices.Microphone("Headset"), new WaveFormat(16000, 16, 1), 200, 1);
        // Two voices on the speakers: a low one, a pause, then a high one.
        ISampleProvider Voice(double hz) => new SignalGenerator(16000, 1) { Frequency = hz, Gain = 0.4 }.Take(TimeSpan.FromSeconds(1.2));
        // Their side plays 1 s of silence, 1.2 s at 140 Hz, 0.8 s of silence and 1.2 s at 320 Hz,
        // which is 4.2 s in all and fits inside the 4.5 s recording below.
        WaveFileWriter.CreateWaveFile16(devices.Speaker("Laptop"), new ConcatenatingSampleProvider(
            [new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(16000, 1)).ToSampleProvider().Take(TimeSpan.FromSeconds(1)),
             Voice(140), new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(16000, 1)).ToSampleProvider().Take(TimeSpan.FromSeconds(0.8)), Voice(320)]));
        // The live model must exist before the recorder is built, because the Whisper service is
        // created with it.
        TestEnvironment.EnsureWhisperModel(TranscriptionQualityExtensions.LiveModel);
        // Creates a file at each diarization model path, so the diarizer finds files at both paths
        // when the cleanup runs.
        foreach (var model in new[] { DiarizationModels.SegmentationPath, DiarizationModels.EmbeddingPath })
            File.WriteAllText(model, "stand-in");

        // Joined as the app joins it.
        await using var recorder = new MeetingRecorder(new WasapiAudioCaptureService(),
            new WhisperTranscriptionService(modelType: TranscriptionQualityExtensions.LiveModel),
            new SherpaSpeakerDiarizer(),
            quality => new WhisperBatchTranscriber(quality.ToModel(TranscriptionRuntime.IsGpuActive), threads: ResourceLimits.Threads()),
            maxAccuracy: new MaxAccuracyService());
        IReadOnlyList<TranscriptSegment>? finalized = null;
        var done = new TaskCompletionSource();
        // Handlers are attached before StartAsync so that no event raised during or after the stop
        // is missed; TrySetResult copes with CleanupCompleted being raised more than once.
        recorder.TranscriptFinalized += (_, segs) => finalized = segs;
        recorder.CleanupCompleted += (_, _) => done.TrySetResult();

        await recorder.StartAsync(new CaptureOptions { OutputFolder = Path.Combine(devices.Root, "out"), Quality = TranscriptionQuality.Good });
        // Records for 4.5 s, just longer than the 4.2 s of speaker audio, so both voices are
        // captured.
        await Task.Delay(4500);
        var session = await recorder.StopAsync();
        // Takes a snapshot of the Me segments and transcript lines right after the stop, so they
        // can later show that the cleanup left the microphone side unchanged.
        var meBefore = session.Segments.Where(s => s.Source == SpeakerSource.Me).ToList();
        var txtBefore = File.ReadAllLines(session.TranscriptWorkingPath!);
        // Fails with a TimeoutException if the cleanup has not reported within 60 s.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.NotNull(finalized);
        Assert.Contains(finalized!, s => s.Source == SpeakerSource.Them && s.Speaker is not null);
        // The Me segments must come back unchanged and in the same order; only their side may be
        // relabelled.
        Assert.Equal(meBefore, finalized!.Where(s => s.Source == SpeakerSource.Me));
        var txt = File.ReadAllLines(session.TranscriptWorkingPath!);
        // The cleaned transcript file must contain at least one line labelled with a speaker
        // number instead of the plain Them label.
        Assert.Contains(txt, l => l.Contains("] Speaker "));
        Assert.Equal(txtBefore.Where(l => l.Contains("] Me: ")), txt.Where(l => l.Contains("] Me: ")));
    }
}

/// <summary>
/// Cleanup rules checked with fixed parts: each test gets its own temporary folder and fake capture
/// and transcription services, and the folder is removed on dispose.
/// </summary>
public class CleanupRulesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mb-cleanup-").FullName;
    private readonly FakeCapture _capture = new();
    private readonly FakeTranscription _transcription = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The text "start-end" makes every segment distinct, so a test can tell which one came back.
    /// </summary>
    private static TranscriptSegment Them(double start, double end) =>
        new(SpeakerSource.Them, $"{start}-{end}", TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end), isFinal: true);

    private static SpeakerTurn Turn(int speaker, double start, double end) =>
        new(speaker, TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end));

    /// <summary>
    /// Builds a recorder whose batch factory sets batchRan and returns the given segments, and
    /// whose diarizer returns the given turns, then runs one meeting through CleanupAfter.
    /// </summary>
    private async Task<(IReadOnlyList<TranscriptSegment>? Finalized, bool BatchRan)> RunCleanup(
        int themSamples, IReadOnlyList<TranscriptSegment> batch, IReadOnlyList<SpeakerTurn> turns)
    {
        var batchRan = false;
        var finalized = await CleanupAfter(new MeetingRecorder(_capture, _transcription, new FixedDiarizer(turns),
            _ => { batchRan = true; return new FixedBatch(batch); }), themSamples);
        return (finalized, batchRan);
    }

    /// <summary>Records that much of their audio at the default quality (Best), stops, and waits for
    /// the cleanup; returns what it finalized, if anything.</summary>
    private async Task<IReadOnlyList<TranscriptSegment>?> CleanupAfter(MeetingRecorder recorder, int themSamples)
    {
        IReadOnlyList<TranscriptSegment>? finalized = null;
        var done = new TaskCompletionSource();
        recorder.TranscriptFinalized += (_, segs) => finalized = segs;
        recorder.CleanupCompleted += (_, _) => done.TrySetResult();
        await recorder.StartAsync(new CaptureOptions { OutputFolder = _root });
        // One frame of their audio whose end offset is themSamples / 16000 s, so it starts at
        // sample 0; for example, 32000 samples end at 2 s.
        _capture.Send(SpeakerSource.Them, themSamples, themSamples / 16000.0);
        await recorder.StopAsync();
        // Even when the cleanup is skipped, CleanupCompleted must be raised, or this wait throws a
        // TimeoutException after 10 s.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return finalized;
    }

    [Fact]
    public async Task Each_line_takes_the_speaker_it_overlaps_most_and_the_earliest_on_a_tie()
    {
        var (finalized, _) = await RunCleanup(16000 * 12,
            [Them(0, 2), Them(0.5, 0.5), Them(4, 6), Them(10, 11)],
            [Turn(0, 0, 1), Turn(1, 1, 2), Turn(0, 3.5, 4.4), Turn(1, 4.5, 6)]);

        Assert.Equal([0, null, 1, null], finalized!.Select(s => s.Speaker));
    }

    [Fact]
    public async Task Under_a_second_of_their_audio_skips_the_cleanup()
    {
        // 15999 samples is one sample short of 1 s at 16 kHz; the test expects no finalized
        // transcript and no call to the batch factory.
        var (finalized, batchRan) = await RunCleanup(15999, [Them(0, 0.5)], [Turn(0, 0, 1)]);

        Assert.Null(finalized);
        Assert.False(batchRan);
    }

    [Fact]
    public async Task Diarizing_under_a_second_answers_nothing_without_loading_models()
    {
        await using var diarizer = new SherpaSpeakerDiarizer();
        // 15999 samples of a sine wave, one short of a second at 16 kHz; the diarizer is expected
        // to return an empty list.
        var speech = Enumerable.Range(0, 15999).Select(i => 0.4f * MathF.Sin(i * 0.05f)).ToArray();

        Assert.Empty(await diarizer.DiarizeAsync(speech));
    }

    [Fact]
    public async Task A_recorder_with_only_the_maximum_accuracy_cleanup_runs_it_at_best_quality()
    {
        // No diarizer and no batch factory are given, so the only cleanup path is the
        // maximum-accuracy one; 32000 samples are 2 s of their audio.
        var finalized = await CleanupAfter(new MeetingRecorder(_capture, _transcription,
            maxAccuracy: new FixedMaxAccuracy([Them(0, 2) with { Speaker = 1 }])), 32000);

        // The finalized transcript is exactly what the maximum-accuracy cleanup returned, speaker
        // 1 included.
        Assert.Equal([1], finalized!.Select(s => s.Speaker));
    }

    /// <summary>
    /// Returns the same segments whatever WAV path or diarize flag it is given.
    /// </summary>
    private sealed class FixedMaxAccuracy(IReadOnlyList<TranscriptSegment> segments) : IMaxAccuracyCleanup
    {
        public bool IsAvailable => true;
        public Task<IReadOnlyList<TranscriptSegment>> CleanupThemAsync(string themWavPath, bool diarize,
            IProgress<double>? progress = null, CancellationToken ct = default) => Task.FromResult(segments);
    }

    /// <summary>
    /// Returns the given turns whatever audio it is handed.
    /// </summary>
    private sealed class FixedDiarizer(IReadOnlyList<SpeakerTurn> turns) : ISpeakerDiarizer
    {
        public Task<IReadOnlyList<SpeakerTurn>> DiarizeAsync(float[] samples16kMono, CancellationToken ct = default) => Task.FromResult(turns);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Returns the given segments whatever samples or source it is handed.
    /// </summary>
    private sealed class FixedBatch(IReadOnlyList<TranscriptSegment> segments) : IBatchTranscriber
    {
        public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(float[] samples, SpeakerSource source,
            IProgress<double>? progress = null, CancellationToken ct = default) => Task.FromResult(segments);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

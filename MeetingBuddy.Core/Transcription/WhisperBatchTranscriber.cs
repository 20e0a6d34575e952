/*
 * Transcribes one whole recorded buffer of 16 kHz samples into final segments for a single speaker
 * source. Each call makes sure the model file exists and builds the factory once per instance. It
 * then runs a Silero voice-detection pass and decodes only the voiced regions, shifting their
 * timestamps onto the buffer's timeline. If detection throws or finds nothing, the whole buffer is
 * decoded in one pass instead. Progress is the share of voiced samples handled so far, and
 * disposing drops both cached factories.
 */
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Models;
using Whisper.net;
using Whisper.net.Ggml;

namespace MeetingBuddy.Core.Transcription;

public sealed class WhisperBatchTranscriber : IBatchTranscriber
{
    private const int SampleRate = 16000;

    private readonly GgmlType _modelType;
    private readonly string _language;
    private readonly string _modelPath;
    private readonly int _threads;
    private WhisperFactory? _factory;
    private WhisperVadFactory? _vadFactory;

    public WhisperBatchTranscriber(GgmlType modelType, string language = "en",
                                   string? modelPath = null, int? threads = null)
    {
        _modelType = modelType;
        _language = language;
        _modelPath = modelPath ?? WhisperModels.PathFor(modelType);
        // A null, zero or negative count means one thread per logical processor.
        _threads = threads is > 0 ? threads.Value : Environment.ProcessorCount;
    }

    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        float[] samples, SpeakerSource source, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        if (samples.Length == 0) return Array.Empty<TranscriptSegment>();

        await WhisperModels.EnsureAsync(_modelType, _modelPath, ct).ConfigureAwait(false);
        // Loaded once and kept for later calls until DisposeAsync clears it.
        _factory ??= await Task.Run(() => WhisperFactory.FromPath(_modelPath), ct).ConfigureAwait(false);

        // Pre-pass with Whisper's built-in Silero voice detection. Only the detected
        // voiced regions get decoded, so silence costs no decode time. If detection
        // fails, decode the whole buffer.
        List<VadSegmentData>? regions = null;
        try
        {
            var vadPath = await WhisperModels.EnsureSileroVadAsync(ct).ConfigureAwait(false);
            _vadFactory ??= WhisperVadFactory.FromPath(vadPath);
            // A low threshold and 500 ms of padding widen what counts as speech. Regions split
            // after 700 ms of silence and are capped at 30 s.
            using var vad = _vadFactory.CreateBuilder()
                .WithThreshold(0.2f)
                .WithMinSpeechDuration(TimeSpan.FromMilliseconds(50))
                .WithMinSilenceDuration(TimeSpan.FromMilliseconds(700))
                .WithSpeechPadding(TimeSpan.FromMilliseconds(500))
                .WithMaxSpeechDuration(TimeSpan.FromSeconds(30))
                .WithUseGpu(false)
                .Build();
            regions = (await vad.DetectSpeechAsync(samples, ct).ConfigureAwait(false)).ToList();
        }
        catch
        {
            regions = null; // no VAD model -> full-buffer decode below
        }

        // Built per call and disposed on return. No context means each region decodes without text
        // carried over from the one before.
        await using var processor = _factory.CreateBuilder()
            .WithLanguage(_language)
            .WithThreads(_threads)
            .WithNoContext()
            // Beam search keeps more candidate hypotheses than greedy, so its top pick
            // holds up when the model's first guess is wrong (names, jargon, unclear speech).
            .WithBeamSearchSamplingStrategy(b => b.WithBeamSize(5))
            .Build();

        var result = new List<TranscriptSegment>();

        if (regions is { Count: > 0 })
        {
            // Timestamps come out region-relative, so adding the region's start onto
            // them gives absolute timestamps.
            long totalSpeech = 0, done = 0;
            // This first pass sums the clamped region lengths in samples as the progress
            // denominator. For example, a region from 1.5 s to 3 s spans samples 24000 to 48000,
            // adding 24000.
            foreach (var r in regions)
            {
                var s0 = Math.Clamp((int)(r.Start.TotalSeconds * SampleRate), 0, samples.Length);
                var e0 = Math.Clamp((int)(r.End.TotalSeconds * SampleRate), s0, samples.Length);
                totalSpeech += e0 - s0;
            }
            // Keeps the progress division defined if every region clamps to zero length.
            if (totalSpeech <= 0) totalSpeech = 1;

            foreach (var region in regions)
            {
                var start = Math.Clamp((int)(region.Start.TotalSeconds * SampleRate), 0, samples.Length);
                var end = Math.Clamp((int)(region.End.TotalSeconds * SampleRate), start, samples.Length);
                // SampleRate / 10 is 1600 samples, which is 100 ms.
                if (end - start >= SampleRate / 10) // skip <100ms slivers Whisper can't anchor
                {
                    var clip = new float[end - start];
                    Array.Copy(samples, start, clip, 0, clip.Length);
                    await foreach (var seg in processor.ProcessAsync(clip, ct).ConfigureAwait(false))
                    {
                        var text = seg.Text?.Trim();
                        if (string.IsNullOrEmpty(text) || TranscriptNoise.IsNoise(text)) continue;
                        result.Add(new TranscriptSegment(source, text,
                            region.Start + seg.Start, region.Start + seg.End, isFinal: true));
                    }
                }
                // Skipped slivers still count toward done, so progress reaches 1.0 after the last
                // region.
                done += end - start;
                progress?.Report(Math.Min(1.0, (double)done / totalSpeech));
            }
        }
        else
        {
            await foreach (var seg in processor.ProcessAsync(samples, ct).ConfigureAwait(false))
            {
                var text = seg.Text?.Trim();
                if (string.IsNullOrEmpty(text) || TranscriptNoise.IsNoise(text)) continue;
                // Whole-buffer timestamps are already measured from the start of samples.
                result.Add(new TranscriptSegment(source, text, seg.Start, seg.End, isFinal: true));
            }
            progress?.Report(1.0);
        }
        return result;
    }

    /// <summary>
    /// Both fields are reset to null, so a later TranscribeAsync call rebuilds the factories
    /// through its ??= assignments.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _factory?.Dispose();
        _factory = null;
        _vadFactory?.Dispose();
        _vadFactory = null;
        return ValueTask.CompletedTask;
    }
}

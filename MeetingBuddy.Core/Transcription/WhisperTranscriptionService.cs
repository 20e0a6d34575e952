using System.Runtime.CompilerServices;
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Models;
using Whisper.net;
using Whisper.net.Ggml;

namespace MeetingBuddy.Core.Transcription;

/// <summary>
/// Live transcription backed by <see href="https://github.com/sandrohanea/whisper.net">Whisper.net</see>.
/// The WhisperFactory (model weights) is shared, but each source gets its own worker and its own
/// WhisperProcessor with its own decoder state, since the two streams are independent and
/// interleaving them through one decoder would corrupt both.
/// </summary>
public sealed class WhisperTranscriptionService : ITranscriptionService, IAsyncDisposable
{
    /// <summary>Captured audio is always 16 kHz mono.</summary>
    private const int SampleRate = 16000;

    private readonly GgmlType _modelType;
    private readonly string _modelPath;
    private readonly string _language;
    private readonly WorkerSettings _settings;

    private WhisperFactory? _factory;
    private SourceWorker? _me;
    private SourceWorker? _them;
    private volatile bool _initialized;

    /// <summary>Raised on a worker thread for each finished phrase.</summary>
    public event EventHandler<TranscriptSegment>? SegmentRecognized;

    /// <param name="modelPath">Path to a ggml .bin model file or folder. Null = the default for the model size.</param>
    /// <param name="modelType">Model size. A model of this size is downloaded if it isn't already present.</param>
    /// <param name="language">Language code ("en"), or "auto" to detect per utterance.</param>
    /// <param name="chunkSeconds">
    /// Desired window length at a speech fixture. The shorter it is the faster words appear
    /// on screen, at the cost of re-encoding more audio per character typed.
    /// </param>
    /// <param name="maxChunkSeconds">Hard cap on window length during continuous speech.</param>
    /// <param name="interimSeconds">How often an in-progress phrase is re-decoded and shown.</param>
    /// <param name="pauseSeconds">
    /// How long speech must stop for the pause to count as a fixture. Intentionally short:
    /// the weak fixture this leaves is what the preview decode builds on.
    /// </param>
    /// <param name="silenceThreshold">RMS level treated as silence for per-source speech detection.</param>
    public WhisperTranscriptionService(
        string? modelPath = null,
        GgmlType modelType = GgmlType.SmallEn,
        string language = "en",
        double chunkSeconds = 5.0,
        double maxChunkSeconds = 20.0,
        double interimSeconds = 1.0,
        double pauseSeconds = 1.0,
        double silenceThreshold = 0.010)
    {
        _modelType = modelType;
        _language = language;
        _modelPath = modelPath ?? WhisperModels.PathFor(modelType);

        // Caps are stored as sample counts so the audio thread does no arithmetic.
        _settings = new WorkerSettings(
            (int)(chunkSeconds * SampleRate),
            (int)(maxChunkSeconds * SampleRate),
            (int)(interimSeconds * SampleRate),
            (long)(pauseSeconds * 1000),
            (float)silenceThreshold);
    }

    /// <summary>Where the model file lives (or will be downloaded to).</summary>
    public string ModelPath => _modelPath;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // A second call returns at once and reuses the existing factory and workers.
        if (_initialized)
            return;

        // The download runs before the factory is built, because FromPath needs the model file to
        // exist at this path.
        await WhisperModels.EnsureAsync(_modelType, _modelPath, ct).ConfigureAwait(false);

        _factory = await Task.Run(() => WhisperFactory.FromPath(_modelPath), ct).ConfigureAwait(false);

        // Each worker gets its own processor from the shared factory, so the two sources never
        // share decoder state.
        _me = new SourceWorker(SpeakerSource.Me, CreateProcessor(), _settings, RaiseSegment);
        _them = new SourceWorker(SpeakerSource.Them, CreateProcessor(), _settings, RaiseSegment);
        _me.Start();
        _them.Start();

        // Set last, after both workers have started, so Push never routes audio to a worker that
        // is not yet running.
        _initialized = true;
    }

    public void Push(AudioFrame frame)
    {
        // Frames pushed before initialization finishes are dropped, not buffered.
        if (!_initialized)
            return;

        // Any source other than Me is routed to the Them worker.
        var worker = frame.Source == SpeakerSource.Me ? _me : _them;
        worker?.Enqueue(frame.Samples, frame.Offset);
    }

    public async Task FlushAsync(CancellationToken ct = default)
    {
        // Both sources are flushed at the same time; each falls back to a completed task when its
        // worker was never created.
        var meFlush = _me?.FlushAsync(ct) ?? Task.CompletedTask;
        var themFlush = _them?.FlushAsync(ct) ?? Task.CompletedTask;
        await Task.WhenAll(meFlush, themFlush).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_me is not null)
            await _me.DisposeAsync().ConfigureAwait(false);
        if (_them is not null)
            await _them.DisposeAsync().ConfigureAwait(false);

        // The factory is disposed after both workers, since their processors were built from it.
        _factory?.Dispose();
    }

    private WhisperProcessor CreateProcessor() => _factory!
        .CreateBuilder()
        .WithLanguage(_language)
        .WithThreads(ResourceLimits.Threads(2))
        .Build();

    private void RaiseSegment(TranscriptSegment segment) => SegmentRecognized?.Invoke(this, segment);
}

using MeetingBuddy.Core.Models;
using Whisper.net;

namespace MeetingBuddy.Core.Transcription;

/// <summary>
/// Sample counts are at 16 kHz; ChunkSamples is the finalize threshold and MaxChunkSamples the most
/// taken per final pass.
/// </summary>
internal sealed record WorkerSettings(
    int ChunkSamples, int MaxChunkSamples, int InterimStepSamples,
    long PauseMs, float SilenceThreshold);

/// <summary>
/// One live-transcription worker per audio source (microphone, system). Each owns a Whisper
/// processor, so the two speakers transcribe concurrently — one slow pass never blocks the
/// other — and split on their own silences. Interim passes stream word-by-word over a short
/// rolling window; final passes close out a whole utterance in full, never cut at a fixed
/// interval. That keeps every emitted line a complete thought.
/// </summary>
internal sealed class SourceWorker : IAsyncDisposable
{
    private const int SampleRate = 16000;

    private readonly SpeakerSource _source;
    private readonly WhisperProcessor _processor;
    private readonly WorkerSettings _cfg;
    private readonly Action<TranscriptSegment> _emit;

    private readonly List<float> _buffer = new();
    private readonly object _lock = new();
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Single-slot gate: only one drain, whether from the loop or FlushAsync, touches the processor
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _drainGate = new(1, 1);

    private TimeSpan _bufferStart;
    private bool _haveStart;
    private int _lastInterimCount;
    private long _lastGrowthTick;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    public SourceWorker(SpeakerSource source, WhisperProcessor processor,
                        WorkerSettings cfg, Action<TranscriptSegment> emit)
    {
        _source = source;
        _processor = processor;
        _cfg = cfg;
        _emit = emit;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public void Enqueue(float[] samples, TimeSpan offset)
    {
        if (samples.Length == 0) return;
        lock (_lock)
        {
            if (!_haveStart)
            {
                // The first offset after an empty buffer anchors timestamps; later offsets are
                // ignored and time is derived from sample counts.
                _bufferStart = offset;
                _haveStart = true;
            }
            _buffer.AddRange(samples);
            // A pause is measured from this tick, so any enqueue postpones the pause-triggered
            // finalize.
            _lastGrowthTick = Environment.TickCount64;
        }
        // Keeps the semaphore near one so a burst of enqueues wakes the loop once instead of
        // queuing many drains.
        if (_signal.CurrentCount == 0) _signal.Release();
    }

    /// <summary>Finalize whatever is buffered (used on source rotation and shutdown).</summary>
    public Task FlushAsync(CancellationToken ct) => DrainAsync(force: true, ct);

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The 400 ms timeout lets a pause be noticed even when no new audio arrives.
                await _signal.WaitAsync(TimeSpan.FromMilliseconds(400), ct).ConfigureAwait(false);
                await DrainAsync(force: false, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    // Serialized through _drainGate so timer chunks, explicit finalizes and the
    // rotation flush never drive the Whisper processor concurrently.
    private async Task DrainAsync(bool force, CancellationToken ct)
    {
        await _drainGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A sustained speaker fills the buffer past the finalize threshold faster than
            // each pass runs; loop until back under it.
            while (true)
            {
                float[] chunk;
                TimeSpan start;
                lock (_lock)
                {
                    if (_buffer.Count == 0) return;

                    var full = _buffer.Count >= _cfg.ChunkSamples;
                    // TickCount64 is monotonic, so wall-clock changes cannot fake or hide a pause.
                    var paused = Environment.TickCount64 - _lastGrowthTick >= _cfg.PauseMs;
                    if (!force && !full && !paused) break; // nothing to finalize yet

                    // Taking at most MaxChunkSamples bounds one decode; the remainder finalizes on
                    // the next loop turn.
                    var take = Math.Min(_buffer.Count, _cfg.MaxChunkSamples);
                    chunk = new float[take];
                    _buffer.CopyTo(0, chunk, 0, take);
                    _buffer.RemoveRange(0, take);

                    start = _bufferStart;
                    // Advances the anchor by the samples removed, e.g. 48000 samples moves it 3 s.
                    _bufferStart = start + TimeSpan.FromSeconds(take / (double)SampleRate);
                    // The interim window now starts over on the remaining tail, so the step is
                    // counted from zero.
                    _lastInterimCount = 0;
                    // With nothing left, the next Enqueue sets a fresh anchor from its own offset.
                    if (_buffer.Count == 0) _haveStart = false;
                }

                // Quiet chunks are dropped from the buffer without a decode, so silence never
                // emits a line.
                if (Rms(chunk) >= _cfg.SilenceThreshold)
                    await EmitAsync(chunk, start, isFinal: true, ct).ConfigureAwait(false);
                // Re-check: if the source keeps growing, the next iteration emits another line.
            }
            // A flush finalizes only and never streams an interim line afterwards.
            if (force) return;

            // Interim: re-decode the live window (unfinalized tail, up to the cap) so words
            // stream in as the user talks.
            float[] window;
            TimeSpan windowStart;
            lock (_lock)
            {
                var count = _buffer.Count;
                // Re-decodes only after InterimStepSamples of new audio, so interim cost tracks
                // speech, not the poll rate.
                if (count - _lastInterimCount < _cfg.InterimStepSamples) return;
                window = new float[count];
                _buffer.CopyTo(0, window, 0, count);
                windowStart = _bufferStart;
                _lastInterimCount = count;
            }
            if (Rms(window) >= _cfg.SilenceThreshold)
                await EmitAsync(window, windowStart, isFinal: false, ct).ConfigureAwait(false);
        }
        finally
        {
            _drainGate.Release();
        }
    }

    private async Task EmitAsync(float[] samples, TimeSpan start, bool isFinal, CancellationToken ct)
    {
        if (isFinal)
        {
            // One event per whisper segment, each a complete phrase cut at the model's
            // own silence points — so a pause or a voice shift ends the line, and a
            // close speaker can't pile a conversation into one untranscribed block.
            await foreach (var s in _processor.ProcessAsync(samples, ct).ConfigureAwait(false))
            {
                var text = s.Text?.Trim();
                if (string.IsNullOrEmpty(text)) continue;
                if (TranscriptNoise.IsNoise(text)) continue;
                // Segment times are chunk-relative, so the chunk's start turns them into source
                // time.
                _emit(new TranscriptSegment(_source, text,
                    start + s.Start, start + s.End, isFinal: true));
            }
        }
        else
        {
            // Interim: one rolling streaming line is enough.
            var sb = new System.Text.StringBuilder();
            var end = start;
            await foreach (var s in _processor.ProcessAsync(samples, ct).ConfigureAwait(false))
            {
                var text = s.Text?.Trim();
                if (string.IsNullOrEmpty(text)) continue;
                if (TranscriptNoise.IsNoise(text)) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(text);
                // The interim line ends where the last kept segment ends, not at the window's end.
                end = start + s.End;
            }
            if (sb.Length > 0)
                _emit(new TranscriptSegment(_source, sb.ToString(), start, end, isFinal: false));
        }
    }

    private static float Rms(float[] samples)
    {
        // An empty buffer counts as silence instead of dividing by zero.
        if (samples.Length == 0) return 0f;
        double sum = 0;
        for (var i = 0; i < samples.Length; i++) sum += (double)samples[i] * samples[i];
        return (float)Math.Sqrt(sum / samples.Length);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop exits before the processor it uses is disposed.
        try { _cts?.Cancel(); } catch { }
        if (_loop != null) { try { await _loop.ConfigureAwait(false); } catch { } }
        await _processor.DisposeAsync().ConfigureAwait(false);
        _cts?.Dispose();
        _signal.Dispose();
        _drainGate.Dispose();
    }
}

/*
 * Adapts SpeakerDiarizer to ISpeakerDiarizer. Input shorter than one second at 16 kHz returns no
 * turns. Otherwise a semaphore serializes calls, and the first call builds the diarizer from model
 * paths supplied by DiarizationModels.EnsureAsync, using speaker count 0 so clustering follows the
 * threshold. Both construction and diarization run on the thread pool.
 */
using MeetingBuddy.Core.Abstractions;

namespace MeetingBuddy.Core.Diarization;

public sealed class SherpaSpeakerDiarizer : ISpeakerDiarizer
{
    private readonly float _clusterThreshold;
    private SpeakerDiarizer? _impl;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private const int MinSamples = 16000; // 1 second minimum

    public SherpaSpeakerDiarizer(float clusterThreshold = 0.5f)
    {
        _clusterThreshold = clusterThreshold;
    }

    public async Task<IReadOnlyList<SpeakerTurn>> DiarizeAsync(
        float[] samples16kMono, CancellationToken ct = default)
    {
        if (samples16kMono.Length < MinSamples) return Array.Empty<SpeakerTurn>();
        // Holding the gate during lazy creation keeps two concurrent first calls from each
        // building a diarizer.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_impl is null)
            {
                var (seg, emb) = await DiarizationModels.EnsureAsync(ct).ConfigureAwait(false);
                _impl = await Task.Run(() => new SpeakerDiarizer(seg, emb, 0, _clusterThreshold), ct)
                                  .ConfigureAwait(false);
            }
            // A local copy lets the lambda capture a non-null reference instead of the field.
            var impl = _impl;
            return await Task.Run(() => impl.Diarize(samples16kMono), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        _impl?.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }
}

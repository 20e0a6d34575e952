using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Core.Abstractions;

/// <summary>
/// Offline whisper transcription of a complete recording (max-accuracy mode).
/// </summary>
public interface IBatchTranscriber : IAsyncDisposable
{
    /// <summary>
    /// Transcribes <paramref name="samples"/> — 16 kHz mono float PCM — labelling
    /// every segment with <paramref name="source"/>.
    /// </summary>
    /// <param name="progress">0..1 fraction of audio processed.</param>
    Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        float[] samples,
        SpeakerSource source,
        IProgress<double>? progress = null,
        CancellationToken ct = default);
}

using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Core.Abstractions;

/// <summary>
/// "Max accuracy" end-of-meeting step for the remote (Others) stream: re-transcribe
/// the Others WAV in one pass with whisper's max-accuracy settings to fix the words,
/// and (separately) diarize that WAV to split it into Speaker 1 / 2 / ….
/// </summary>
public interface IMaxAccuracyCleanup
{
    /// <summary>
    /// Re-transcribe the Others WAV standalone and return its segments (source
    /// <see cref="SpeakerSource.Them"/>). Consumers align these to the real-time's
    /// segments by timestamp to overwrite the text.
    /// </summary>
    Task<IReadOnlyList<TranscriptSegment>> CleanupThemAsync(
        string themWavPath,
        bool diarize,
        IProgress<double>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Callers check this before CleanupThemAsync, since the cleanup may lack its models.
    /// </summary>
    bool IsAvailable { get; }
}

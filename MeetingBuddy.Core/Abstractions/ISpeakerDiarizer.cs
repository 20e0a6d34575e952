using MeetingBuddy.Core.Diarization;

namespace MeetingBuddy.Core.Abstractions;

/// <summary>
/// Speaker ids are per call, so the same person can get different ids in two recordings.
/// </summary>
public interface ISpeakerDiarizer : IAsyncDisposable
{
    /// <summary>Diarize 16 kHz mono PCM into speaker turns (0-based speaker ids). Empty if unavailable/short audio.</summary>
    Task<IReadOnlyList<SpeakerTurn>> DiarizeAsync(float[] samples16kMono, CancellationToken ct = default);
}

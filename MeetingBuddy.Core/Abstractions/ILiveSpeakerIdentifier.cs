namespace MeetingBuddy.Core.Abstractions;

/// <summary>
/// Identifies which known speaker (enrolled in Voices) is talking in a short audio
/// segment, by comparing its voice embedding to per-speaker centroids. Used during
/// a live meeting to tag each "Others" transcript line with a name as people join —
/// incrementally, as segments arrive (no waiting for the meeting to end).
/// </summary>
public interface ILiveSpeakerIdentifier : IAsyncDisposable
{
    /// <summary>Load the embedding model and cache per-speaker centroids.</summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>Forget cached centroids (e.g., when a new meeting starts).</summary>
    void Reset();

    /// <summary>
    /// Identify the speaker of a 16 kHz mono audio segment.
    /// Returns the matched speaker id, or <c>null</c> if unavailable/unconfident.
    /// </summary>
    int? Identify(float[] segment16kMono);
}

/*
 * Contract for streaming transcription: initialize, push audio frames, flush pending audio, and
 * receive recognized segments through an event.
 */
using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Core.Abstractions;

public interface ITranscriptionService : IAsyncDisposable
{
    Task InitializeAsync(CancellationToken ct = default);
    void Push(AudioFrame frame);
    Task FlushAsync(CancellationToken ct = default);

    event EventHandler<TranscriptSegment>? SegmentRecognized;
}

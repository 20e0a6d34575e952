namespace MeetingBuddy.Core.Models;

/// <summary>
/// One recognised line: which stream it came from, its text, its place in the meeting, whether it
/// is final or still an interim guess, and the diarized speaker when one is known.
/// </summary>
public sealed record TranscriptSegment
{
    public TranscriptSegment(SpeakerSource source, string text, TimeSpan start, TimeSpan end,
        bool isFinal, int? speaker = null)
    {
        Source = source;
        Text = text;
        Start = start;
        End = end;
        IsFinal = isFinal;
        Speaker = speaker;
    }

    public SpeakerSource Source { get; init; }
    public string Text { get; init; }
    public TimeSpan Start { get; init; }
    public TimeSpan End { get; init; }
    public bool IsFinal { get; init; }
    public int? Speaker { get; init; }
}

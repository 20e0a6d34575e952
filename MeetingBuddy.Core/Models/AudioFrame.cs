namespace MeetingBuddy.Core.Models;

// A chunk of mono float PCM at a known sample rate, tagged by source.
public sealed class AudioFrame
{
    public required SpeakerSource Source { get; init; }
    public required float[] Samples { get; init; }
    /// <summary>
    /// Defaults to 16 kHz when the producer does not set a rate.
    /// </summary>
    public int SampleRate { get; init; } = 16000;

    // Offset of this frame from the start of the meeting.
    public TimeSpan Offset { get; init; }
}

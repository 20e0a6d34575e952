/*
 * Checks how TranscriptFormatter builds the header and speaker labels, and which segment texts
 * TranscriptNoise treats as noise, using fixed sessions and segments.
 */
using MeetingBuddy.Core.Models;
using MeetingBuddy.Core.Output;
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.Tests;

public class TranscriptFormattingTests
{
    /// <summary>
    /// Every session starts at 09:00:00 UTC, so an end of 10:02:03 gives a duration of 01:02:03.
    /// </summary>
    private static MeetingSession Session(DateTimeOffset? end) => new()
    {
        OutputFolder = "x", Title = "Sync", StartedAt = new DateTimeOffset(2025, 2, 3, 9, 0, 0, TimeSpan.Zero), EndedAt = end,
    };

    [Fact]
    public void The_live_header_says_in_progress_and_the_final_one_gives_end_and_duration()
    {
        var live = Session(null);
        Assert.Contains("Ended:    (recording in progress)", TranscriptFormatter.Header(live, includeEnd: false));
        // With includeEnd true but no EndedAt, the Ended line is left out entirely rather than
        // shown as in progress.
        Assert.DoesNotContain("Ended:", TranscriptFormatter.Header(live, includeEnd: true));

        var done = TranscriptFormatter.Header(Session(new DateTimeOffset(2025, 2, 3, 10, 2, 3, TimeSpan.Zero)), includeEnd: true);
        // The first seven lines are the title, three fields, the duration, a 60-dash rule and a
        // blank line.
        Assert.Equal(["Meeting Transcript", "Title:    Sync", "Started:  2025-02-03 09:00:00", "Ended:    2025-02-03 10:02:03",
            "Duration: 01:02:03", new string('-', 60), ""], done.Split(Environment.NewLine)[..7]);
    }

    [Fact]
    public void Labels_keep_me_and_number_diarized_speakers_from_one()
    {
        // The Me segment keeps its given name whatever its speaker number, Them with speaker 0
        // becomes Speaker 1, and Them with no number takes the group label.
        TranscriptSegment Seg(SpeakerSource source, int? speaker) => new(source, "hi", TimeSpan.Zero, TimeSpan.FromSeconds(1), true, speaker);

        Assert.Equal("Ana", TranscriptFormatter.Label(Seg(SpeakerSource.Me, 3), "Ana", "Guests"));
        Assert.Equal("Speaker 1", TranscriptFormatter.Label(Seg(SpeakerSource.Them, 0), "Ana", "Guests"));
        Assert.Equal("Guests", TranscriptFormatter.Label(Seg(SpeakerSource.Them, null), "Ana", "Guests"));
    }

    /// <summary>
    /// Whole-line bracket, parenthesis, asterisk or music-sign annotations and blank text are
    /// noise. Text with words outside its brackets is kept.
    /// </summary>
    [Theory]
    [InlineData("[Laughter]", true)]
    [InlineData(" (Laughs) ", true)]
    [InlineData("*music*", true)]
    [InlineData("♪", true)]
    [InlineData("   ", true)]
    [InlineData("[a] and [b]", false)]
    [InlineData("Let's start.", false)]
    public void Noise_annotations_are_dropped_and_speech_is_kept(string text, bool noise) =>
        Assert.Equal(noise, TranscriptNoise.IsNoise(text));
}

namespace MeetingBuddy.Core.Models;

// A single recording: its output location and accumulating transcript.
public sealed class MeetingSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string? Title { get; set; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; set; }
    public required string OutputFolder { get; init; }
    public string? Mp3Path { get; set; }
    public string? TranscriptPath { get; set; }

    // Working copy of the transcript, written while recording.
    public string? TranscriptWorkingPath { get; set; }

    // Display labels for speakers: the local user vs. remote participants.
    public string MeLabel { get; set; } = "Me";
    public string ThemLabel { get; set; } = "Them";

    public List<TranscriptSegment> Segments { get; } = new();
    public string? SummaryPath { get; set; }

    /// <summary>
    /// While EndedAt is unset this measures up to the current time, so it grows on each read during
    /// recording.
    /// </summary>
    public TimeSpan Duration => (EndedAt ?? DateTimeOffset.UtcNow) - StartedAt;
}

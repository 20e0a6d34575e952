/*
 * Renders a session as plain text: a header, a 60-dash rule and a blank line, then one timestamped
 * line per segment in start-time order. Format joins Header, with the end fields requested, to
 * Line for each sorted segment.
 */
using System.Text;
using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Core.Output;

// TXT rendering shared by the live transcript and the final .txt file.
public static class TranscriptFormatter
{
    public static string Format(MeetingSession session)
    {
        var sb = new StringBuilder();
        sb.Append(Header(session, true));
        foreach (var seg in session.Segments.OrderBy(s => s.Start))
            sb.Append(Line(seg, session.MeLabel, session.ThemLabel));
        return sb.ToString();
    }

    /// <summary>
    /// With includeEnd false, Ended reads as in progress. With true but no EndedAt set, both end
    /// lines are left out.
    /// </summary>
    public static string Header(MeetingSession session, bool includeEnd = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Meeting Transcript");
        if (!string.IsNullOrWhiteSpace(session.Title))
            sb.AppendLine($"Title:    {session.Title}");
        sb.AppendLine($"Started:  {session.StartedAt:yyyy-MM-dd HH:mm:ss}");
        if (includeEnd && session.EndedAt is { } end)
        {
            sb.AppendLine($"Ended:    {end:yyyy-MM-dd HH:mm:ss}");
            // The hh specifier gives the hours part only, so whole days are not shown.
            sb.AppendLine($"Duration: {session.Duration:hh\\:mm\\:ss}");
        }
        else if (!includeEnd)
        {
            sb.AppendLine("Ended:    (recording in progress)");
        }
        sb.AppendLine(new string('-', 60));
        sb.AppendLine();
        return sb.ToString();
    }

    public static string Line(TranscriptSegment seg, string meLabel, string themLabel) =>
        $"[{seg.Start:hh\\:mm\\:ss}] {Label(seg, meLabel, themLabel)}: {seg.Text}{Environment.NewLine}";

    /// <summary>
    /// Me segments always get meLabel. Other segments with a Speaker number n show "Speaker n+1",
    /// so 0 becomes Speaker 1. Without a number they get themLabel.
    /// </summary>
    public static string Label(TranscriptSegment seg, string meLabel, string themLabel) =>
        seg.Source == SpeakerSource.Me ? meLabel
        : seg.Speaker is { } n ? $"Speaker {n + 1}" : themLabel;
}

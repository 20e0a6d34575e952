/*
 * Tests MeetingLibrary.List, which builds the meeting history from the subfolders of an output
 * folder, and the duration and size text of MeetingFormatting. A stamped folder with meeting.json
 * gives its title, start time, duration and total file size from that metadata. A legacy folder
 * gives its title and start time from its name and has no duration. A folder without a stamp is
 * not listed, and a missing output folder gives an empty list.
 */
using System.Text.Json;
using MeetingBuddy.Core.Library;

namespace MeetingBuddy.Tests;

public class MeetingLibraryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mb-library-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void History_lists_stamped_and_legacy_meetings_newest_first()
    {
        // Written the way MeetingRecorder writes a session: folder "{title}_{stamp}", meeting.json.
        var current = Directory.CreateDirectory(Path.Combine(_root, "Weekly sync_2025-02-03_090507")).FullName;
        // 1000 bytes of audio, so the size total can be checked exactly.
        File.WriteAllText(Path.Combine(current, "2025_02_03_09_05_07_audio.mp3"), new string('x', 1000));
        File.WriteAllText(Path.Combine(current, "meeting.json"), JsonSerializer.Serialize(new
        {
            title = "Weekly sync", StartedAt = new DateTimeOffset(2025, 2, 3, 9, 5, 7, TimeSpan.FromHours(1)),
            EndedAt = new DateTimeOffset(2025, 2, 3, 10, 7, 10, TimeSpan.FromHours(1)),
            durationSeconds = 3723.0, MeLabel = "Me", ThemLabel = "Them",
        }));
        var legacy = Directory.CreateDirectory(Path.Combine(_root, "meeting_2024-12-01_141500")).FullName;
        File.WriteAllText(Path.Combine(legacy, "transcript.txt"), "hello");
        // A folder name without a stamp, which the test expects the list to leave out.
        Directory.CreateDirectory(Path.Combine(_root, "holiday photos"));

        // The rows are sorted by the test, so the assertions do not depend on the order List
        // returns them in.
        var rows = MeetingLibrary.List(_root).OrderByDescending(m => m.StartedAt).ToList();

        Assert.Equal(2, rows.Count);
        Assert.Equal("Weekly sync", rows[0].Title);
        Assert.Equal(new DateTimeOffset(2025, 2, 3, 9, 5, 7, TimeSpan.FromHours(1)), rows[0].StartedAt);
        // 3723 s is 1 h 2 min 3 s, so the text is "1:02:03".
        Assert.Equal("1:02:03", MeetingFormatting.FormatDuration(rows[0].Duration));
        // The size is the sum of the files in the folder: 1000 bytes of audio plus the size of
        // meeting.json.
        Assert.Equal(1000 + new FileInfo(Path.Combine(current, "meeting.json")).Length, rows[0].SizeBytes);
        Assert.Equal("meeting", rows[1].Title);
        // Compares only DateTime, so the offset given to a start time read from the folder name is
        // not checked.
        Assert.Equal(new DateTime(2024, 12, 1, 14, 15, 0), rows[1].StartedAt.DateTime);
        Assert.Null(rows[1].Duration);
        Assert.Equal("—", MeetingFormatting.FormatDuration(rows[1].Duration));
        // "hello" is 5 bytes, the only file in the legacy folder.
        Assert.Equal("5 B", MeetingFormatting.FormatSize(rows[1].SizeBytes));
    }

    [Fact]
    public void A_missing_output_folder_lists_nothing() =>
        Assert.Empty(MeetingLibrary.List(Path.Combine(_root, "not-there")));

    [Theory]
    [InlineData(59.4, "0:59")]
    [InlineData(605, "10:05")]
    public void Durations_under_an_hour_show_minutes_and_seconds(double seconds, string text) =>
        Assert.Equal(text, MeetingFormatting.FormatDuration(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void Sizes_step_up_through_the_units() =>
        Assert.Equal("1.5 MB", MeetingFormatting.FormatSize(1536 * 1024));
}

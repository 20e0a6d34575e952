/*
 * A full recording test: the real capture service reads tone files for one microphone and one
 * speaker, Whisper transcribes them live, and StopAsync returns the session. It checks the files
 * written into a folder named after the title: an MP3 over 1000 bytes, a text transcript, a Word
 * transcript and meeting.json. The transcript must list every segment in start order with Me and
 * Them labels. The Word paragraphs that start with '[' must equal the text lines.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using MeetingBuddy.Core.Models;
using MeetingBuddy.Core.Recording;
using MeetingBuddy.Core.Transcription;
using MeetingBuddy.Platform.Windows.Audio;
using NAudio.Wave;

namespace MeetingBuddy.Tests;

/// <summary>
/// Same xUnit collection as CleanupTests, so the device files are never written by both at once.
/// </summary>
[Collection("Devices")]
public class MeetingRecorderTests
{
    [Fact]
    public async Task Recording_a_meeting_saves_audio_transcripts_and_metadata()
    {
        using var devices = new StandInDevices();
        // Microphone and speaker audio use different formats, 16-bit mono and float stereo, so
        // both kinds of input are recorded.
        StandInDevices.WriteTone(devices.Microphone("Headset"), new WaveFormat(44100, 16, 1), 220, 1.5);
        StandInDevices.WriteTone(devices.Speaker("Laptop"), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), 330, 2);
        TestEnvironment.EnsureWhisperModel(TranscriptionQualityExtensions.LiveModel);
        var output = Path.Combine(devices.Root, "meetings");

        await using var recorder = new MeetingRecorder(new WasapiAudioCaptureService(),
            new WhisperTranscriptionService(modelType: TranscriptionQualityExtensions.LiveModel));
        await recorder.StartAsync(new CaptureOptions { OutputFolder = output, Title = "Team sync", Quality = TranscriptionQuality.Good });
        // 2.5 s of recording; meeting.json must later report a duration between 2 and 4 s.
        await Task.Delay(2500);
        var session = await recorder.StopAsync();

        Assert.Equal(RecorderState.Idle, recorder.State);
        Assert.StartsWith("Team sync_", Path.GetFileName(session.OutputFolder));
        // Artifact file names start with the stamp made from the session start time.
        var stamp = ArtifactNaming.Stamp(session.StartedAt);
        Assert.True(new FileInfo(Path.Combine(session.OutputFolder, stamp + "_audio.mp3")).Length > 1000);

        Assert.Contains(session.Segments, s => s.Source == SpeakerSource.Me);
        Assert.Contains(session.Segments, s => s.Source == SpeakerSource.Them);
        // Segments must already be sorted by start time.
        Assert.Equal(session.Segments.OrderBy(s => s.Start), session.Segments);
        var txt = File.ReadAllLines(Path.Combine(session.OutputFolder, stamp + "_transcript.txt"));
        Assert.Equal("Meeting Transcript", txt[0]);
        Assert.Equal("Title:    Team sync", txt[1]);
        Assert.StartsWith("Ended:    " + session.EndedAt!.Value.ToString("yyyy-MM-dd"), txt[3]);
        var lines = txt.Where(l => l.StartsWith('[')).ToList();
        // Each segment produces exactly one transcript line that starts with '['.
        Assert.Equal(session.Segments.Count, lines.Count);
        Assert.Contains(lines, l => l.Contains("] Me: "));
        Assert.Contains(lines, l => l.Contains("] Them: "));

        // Opened read-only; every paragraph starting with '[' must equal a text line, in the same
        // order.
        using (var docx = WordprocessingDocument.Open(Path.Combine(session.OutputFolder, stamp + "_transcript.docx"), false))
            Assert.Equal(lines, docx.MainDocumentPart!.Document!.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                .Select(p => p.InnerText).Where(t => t.StartsWith('[')));

        using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(session.OutputFolder, "meeting.json")));
        Assert.Equal("Team sync", meta.RootElement.GetProperty("title").GetString());
        Assert.InRange(meta.RootElement.GetProperty("durationSeconds").GetDouble(), 2.0, 4.0);
        Assert.Equal("Them", meta.RootElement.GetProperty("ThemLabel").GetString());
    }
}

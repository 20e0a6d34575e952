/*
 * Tests MaxAccuracyService, which runs a Python process for the maximum-accuracy transcription of
 * their side of the call. The constructor lays out the venv python, the speech model cache folder
 * and the pyannote config where the service looks for them. The python is either a symbolic link
 * to the repo's stub or a shell script the test writes itself. Through that process the tests
 * check the transcription and speaker split, progress parsing, answer parsing, the result when the
 * model is missing or no answer is written, and that cancelling kills the process. Test speech is
 * made with espeak-ng and resampled to 16 kHz.
 */
using System.Diagnostics;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.App.MaxAccuracy;
using MeetingBuddy.Core.Models;
using MeetingBuddy.Core.Output;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeetingBuddy.Tests;

/// <summary>
/// The sidecar runs as the setup leaves it: the venv's python (here the stand-in of stubs/ml, or a
/// script of the test's own), ml/meetingbuddy_transcribe.py beside the app, and the model caches.
/// </summary>
public class MaxAccuracyTests : IDisposable
{
    private static readonly string Python = Path.Combine(AppConfig.MlDir, "venv", "Scripts", "python.exe");
    private static readonly string ParakeetCache = Path.Combine(AppConfig.MlDir, "hf", "hub", "models--istupakov--parakeet-tdt-0.6b-v2-onnx");
    private readonly string _root = Directory.CreateTempSubdirectory("mb-max-").FullName;

    public MaxAccuracyTests()
    {
        // Creates the folders the service expects and copies the pyannote config in, so every test
        // starts from the same layout.
        Directory.CreateDirectory(Path.GetDirectoryName(Python)!);
        Directory.CreateDirectory(ParakeetCache);
        Directory.CreateDirectory(AppConfig.PyannoteDir);
        File.Copy(TestEnvironment.RepoFile("stubs/pyannote-mirror/config.yaml"), Path.Combine(AppConfig.PyannoteDir, "config.yaml"), true);
        // Removes any python left by an earlier test, for example a script from WriteScript,
        // before linking to the repo's stub.
        File.Delete(Python);
        File.CreateSymbolicLink(Python, TestEnvironment.RepoFile("stubs/ml/venv-python"));
    }

    [Fact]
    public async Task The_sidecar_retranscribes_their_side_and_tells_the_two_voices_apart()
    {
        var wav = Path.Combine(_root, "them.wav");
        // Two voices with different voice variants and pitches, separated by 1.2 s of silence, so
        // the diarizer has two distinct speakers to find.
        WavFile.Write16kMono(wav, [.. Silence(0.5), .. Speak("en-us+m3", 30, "Good morning everyone, thanks for joining the planning call."),
            .. Silence(1.2), .. Speak("en-gb+f4", 85, "Yes, I will send the test plan tomorrow and book a review."), .. Silence(0.5)]);
        var progress = new List<double>();

        var segments = await new MaxAccuracyService().CleanupThemAsync(wav, diarize: true, new SyncProgress(progress.Add));

        Assert.Equal(2, segments.Count);
        Assert.All(segments, s => Assert.Equal(SpeakerSource.Them, s.Source));
        Assert.All(segments, s => Assert.Matches("[a-z]+ [a-z]+", s.Text));
        // A missing speaker number maps to -1, so an unlabelled segment fails the match against
        // speakers 0 and 1.
        Assert.Equal([0, 1], segments.Select(s => s.Speaker ?? -1));
        Assert.True(segments[0].End < segments[1].Start);
        Assert.Equal(1.0, progress[^1]);
        // Progress values must never go down; they are compared with their own sorted order.
        Assert.Equal(progress.Order(), progress);
    }

    [Fact]
    public async Task Without_the_speech_model_the_sidecar_answers_with_an_error_and_no_segments_come_back()
    {
        // With the model cache folder gone, the test expects an empty list rather than an
        // exception.
        Directory.Delete(ParakeetCache);
        var wav = Path.Combine(_root, "them.wav");
        WavFile.Write16kMono(wav, Speak("en-us", 50, "Hello there."));

        Assert.Empty(await new MaxAccuracyService().CleanupThemAsync(wav, diarize: false));
    }

    [Fact]
    public async Task Progress_lines_are_parsed_and_the_answer_read_back_or_nothing_when_no_answer_was_written()
    {
        // The test's python: reports progress among other lines and writes the answer given.
        void FakePython(string answer) => WriteScript("""
            echo "loading" >&2; echo "MBPROGRESS 0.25 Transcribing" >&2; echo "MBPROGRESS x" >&2; echo "MBPROGRESS 1 Done" >&2
            """ + (answer.Length > 0 ? $"\nprintf '%s' '{answer}' > \"$5\"" : ""));
        var progress = new List<double>();
        FakePython("""{"segments": [{"source": "Them", "text": " Hi. ", "start": 1.5, "end": 2, "speaker": 1},""" +
                   """ {"source": "Them", "text": " ", "start": 2, "end": 3}, {"source": "Me", "text": "Yes", "start": 3, "end": 4}]}""");

        // The WAV path is never opened by the script, so it need not exist.
        var segments = await new MaxAccuracyService().CleanupThemAsync("them.wav", diarize: true, new SyncProgress(progress.Add));

        // Only the well-formed progress lines count: "loading" and "MBPROGRESS x" are skipped.
        Assert.Equal([0.25, 1.0], progress);
        // Expected parse: the text is trimmed, the whitespace-only segment is dropped, a missing
        // speaker becomes null, and the Me source is kept as written.
        Assert.Equal([new TranscriptSegment(SpeakerSource.Them, "Hi.", TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(2), true, 1),
            new TranscriptSegment(SpeakerSource.Me, "Yes", TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), true, null)], segments);
        FakePython("");
        // With no answer file written, the service returns an empty list.
        Assert.Empty(await new MaxAccuracyService().CleanupThemAsync("them.wav", diarize: false));
    }

    [Fact]
    public async Task Cancelling_the_cleanup_kills_the_sidecar()
    {
        var pidFile = Path.Combine(_root, "pid");
        // exec replaces the shell with sleep, so the recorded pid is the sleeping process that
        // cancellation must end.
        WriteScript($"echo $$ > '{pidFile}'; exec sleep 60");
        using var cts = new CancellationTokenSource();

        var cleanup = new MaxAccuracyService().CleanupThemAsync("them.wav", diarize: false, ct: cts.Token);
        while (!File.Exists(pidFile) || File.ReadAllText(pidFile).Length == 0) await Task.Delay(20);
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cleanup);
        // GetProcessById throws ArgumentException when the process has already exited, which also
        // counts as killed.
        try { Assert.True(Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))).WaitForExit(5000)); }
        catch (ArgumentException) { /* already gone */ }
    }

    private void WriteScript(string body)
    {
        // Deleting first removes the symbolic link, so the script is written as a new file instead
        // of through the link into the repo stub.
        File.Delete(Python);
        File.WriteAllText(Python, "#!/bin/sh\n" + body + "\n");
        // The execute bit is needed so the service can run the script as python.
        File.SetUnixFileMode(Python, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// 16000 zero samples per second; fractions of a sample are cut off.
    /// </summary>
    private static float[] Silence(double seconds) => new float[(int)(seconds * 16000)];

    private float[] Speak(string voice, int pitch, string text)
    {
        var path = Path.Combine(_root, Guid.NewGuid() + ".wav");
        // espeak-ng writes the spoken text to a WAV file; the test waits for it to finish before
        // reading that file.
        using (var espeak = Process.Start("espeak-ng", ["-v", voice, "-p", pitch.ToString(), "-w", path, text])!)
            espeak.WaitForExit();
        using var reader = new WaveFileReader(path);
        var samples = new WdlResamplingSampleProvider(reader.ToSampleProvider(), 16000);
        var all = new List<float>();
        var buffer = new float[16000];
        // Reads the resampled audio in blocks of one second until Read returns 0, and keeps only
        // the n samples filled in each block.
        for (int n; (n = samples.Read(buffer, 0, buffer.Length)) > 0;) all.AddRange(buffer.AsSpan(0, n));
        return [.. all];
    }

    /// <summary>Reports on the caller's thread, so every value is in before the call returns.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}

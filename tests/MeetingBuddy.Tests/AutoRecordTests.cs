using Avalonia.Threading;
using MeetingBuddy.App.State;
using MeetingBuddy.App.ViewModels;
using MeetingBuddy.Core.Recording;
using MeetingBuddy.Core.Summarization;
using MeetingBuddy.Core.Transcription;
using MeetingBuddy.Platform.Windows.Audio;
using NAudio.Wave;

namespace MeetingBuddy.Tests;

[Collection("Devices")]
public class AutoRecordTests
{
    [Fact]
    public void A_meeting_app_on_the_speakers_starts_and_ends_a_recording_but_not_one_started_by_hand()
    {
        using var devices = new StandInDevices();
        StandInDevices.WriteTone(devices.Microphone("Headset"), new WaveFormat(16000, 16, 1), 220, 1);
        StandInDevices.WriteTone(devices.Speaker("Laptop"), new WaveFormat(16000, 16, 1), 330, 1);
        var sessions = Path.ChangeExtension(devices.Speaker("Laptop"), ".sessions");
        TestEnvironment.EnsureWhisperModel(TranscriptionQualityExtensions.LiveModel);
        // The page's awaits come back through the dispatcher this test pumps.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());

        var recorder = new MeetingRecorder(new WasapiAudioCaptureService(),
            new WhisperTranscriptionService(modelType: TranscriptionQualityExtensions.LiveModel));
        var state = new RecordingSessionState(recorder) { OutputFolder = Path.Combine(devices.Root, "out") };
        using var detector = new WasapiMeetingDetector();
        var vm = new RecordViewModel(state, new ClaudeSummaryService(() => null), detector) { AutoRecord = true };
        try
        {
            Assert.Equal("Watching for meetings…", vm.StatusText);
            File.WriteAllText(sessions, @"{0.0.0.00000000}.{x}|\Device\HarddiskVolume3\Program Files\Zoom\bin\Zoom.exe%b{x}");
            detector.Step();
            detector.Step();
            PumpUntil(() => recorder.State == RecorderState.Recording);
            Assert.Equal("Zoom meeting", recorder.CurrentSession!.Title);

            File.WriteAllText(sessions, "");
            for (var i = 0; i < 4; i++) detector.Step();
            PumpUntil(() => vm.HasResult);
            Assert.Equal(RecorderState.Idle, recorder.State);
            Assert.StartsWith("Zoom meeting_", Path.GetFileName(Directory.GetDirectories(state.OutputFolder).Single()));

            vm.StartCommand.Execute(null);
            PumpUntil(() => recorder.State == RecorderState.Recording);
            File.WriteAllText(sessions, "Teams.exe");
            detector.Step();
            detector.Step();
            File.WriteAllText(sessions, "");
            for (var i = 0; i < 4; i++) detector.Step();
            Pump(TimeSpan.FromSeconds(1));
            Assert.Equal(RecorderState.Recording, recorder.State);
            Assert.Null(recorder.CurrentSession!.Title);
        }
        finally
        {
            vm.AutoRecord = false;
            recorder.DisposeAsync().AsTask().Wait();
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private static void Pump(TimeSpan span)
    {
        for (var end = DateTime.UtcNow + span; DateTime.UtcNow < end; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
    }

    private static void PumpUntil(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); !done(); Thread.Sleep(20))
        {
            Assert.True(DateTime.UtcNow < end, "timed out " + Dispatcher.UIThread.CheckAccess());
            Dispatcher.UIThread.RunJobs();
        }
    }
}

public class MeetingDetectorRulesTests
{
    private string? _app;
    private int _started, _stopped;

    private WasapiMeetingDetector Detector()
    {
        var d = new WasapiMeetingDetector(() => _app);
        d.MeetingStarted += (_, e) => { _started++; Assert.Equal("Zoom", e.AppName); };
        d.MeetingStopped += (_, _) => _stopped++;
        return d;
    }

    private void Polls(WasapiMeetingDetector d, string? app, int count)
    {
        _app = app;
        for (var i = 0; i < count; i++) d.Step();
    }

    [Fact]
    public void Two_hits_in_a_row_start_one_meeting_and_four_empty_polls_end_it()
    {
        using var d = Detector();
        Polls(d, "Zoom", 1);
        Polls(d, null, 1);
        Polls(d, "Zoom", 1);
        Assert.Equal(0, _started);
        Polls(d, "Zoom", 5);
        Assert.Equal(1, _started);
        Polls(d, null, 3);
        Polls(d, "Zoom", 1);
        Polls(d, null, 3);
        Assert.Equal(0, _stopped);
        Polls(d, null, 1);
        Assert.Equal(1, _stopped);
        Polls(d, null, 10);
        Assert.Equal((1, 1), (_started, _stopped));
    }

    [Fact]
    public void Stop_forgets_the_meeting_without_raising_its_end()
    {
        using var d = Detector();
        _app = "Zoom";
        d.Start();
        Polls(d, "Zoom", 2);
        Assert.Equal(1, _started);
        d.Stop();
        Assert.False(d.IsMonitoring);
        Polls(d, null, 4);
        Assert.Equal(0, _stopped);
    }
}

using System.Collections.Concurrent;
using MeetingBuddy.Core.Models;
using MeetingBuddy.Platform.Windows.Audio;
using NAudio.Wave;

namespace MeetingBuddy.Tests;

[Collection("Devices")]
public class WasapiAudioCaptureServiceTests
{
    [Fact]
    public async Task Capture_emits_16k_mono_frames_per_source_and_writes_an_mp3_of_its_length()
    {
        using var devices = new StandInDevices();
        StandInDevices.WriteTone(devices.Microphone("Headset"), new WaveFormat(44100, 16, 1), 440, 5);
        StandInDevices.WriteTone(devices.Speaker("Laptop"), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), 660, 5);
        var output = Path.Combine(devices.Root, "out");

        await using var capture = new WasapiAudioCaptureService();
        // Only one microphone file exists, so exactly one input device is listed, and it is the
        // default.
        var mic = Assert.Single(capture.GetInputDevices());
        Assert.Equal(("Headset", true), (mic.Name, mic.IsDefault));
        var frames = new ConcurrentQueue<AudioFrame>();
        capture.FrameAvailable += (_, f) => frames.Enqueue(f);

        await capture.StartAsync(new CaptureOptions { OutputFolder = output, Mp3FileName = "a.mp3" });
        // This delay sets how much audio is captured before StopAsync reports its Duration.
        await Task.Delay(1500);
        var result = await capture.StopAsync();

        foreach (var source in new[] { SpeakerSource.Me, SpeakerSource.Them })
        {
            var mine = frames.Where(f => f.Source == source).ToList();
            Assert.True(mine.Count > 5, $"{source} sent {mine.Count} frames");
            Assert.All(mine, f => Assert.Equal(16000, f.SampleRate));
            // Offsets must come in nondecreasing order: the sorted sequence has to equal the
            // received one.
            Assert.Equal(mine.Select(f => f.Offset).Order(), mine.Select(f => f.Offset));
            // 16 kHz mono: the samples add up to about the time captured.
            Assert.InRange(mine.Sum(f => f.Samples.Length) / 16000.0, result.Duration.TotalSeconds - 0.3, result.Duration.TotalSeconds + 0.1);
        }

        Assert.Equal(Path.Combine(output, "a.mp3"), result.Mp3Path);
        using var mp3 = File.OpenRead(result.Mp3Path!);
        double seconds = 0;
        var count = 0;
        // Reads MP3 frames until none is left, summing each frame's length. A frame of 1152
        // samples at 48000 Hz adds 0.024 s.
        while (Mp3Frame.LoadFromStream(mp3) is { } frame)
        {
            // Every frame is at 48 kHz, the speaker file's rate, not the microphone's 44.1 kHz.
            Assert.Equal(48000, frame.SampleRate);
            seconds += frame.SampleCount / (double)frame.SampleRate;
            count++;
        }
        Assert.True(count > 10);
        // The MP3's total length must be within 0.2 s of the reported Duration either way.
        Assert.InRange(seconds, result.Duration.TotalSeconds - 0.2, result.Duration.TotalSeconds + 0.2);
    }
}

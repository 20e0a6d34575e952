using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeetingBuddy.Tests;

/// <summary>Tests that point the stand-in audio devices at WAV files of their own share this collection.</summary>
[CollectionDefinition("Devices", DisableParallelization = true)]
public class DevicesCollection;

/// <summary>A device folder with one microphone and one speaker WAV, made for one test.</summary>
public sealed class StandInDevices : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("mb-devices-").FullName;

    public StandInDevices()
    {
        Directory.CreateDirectory(Path.Combine(Root, "microphones"));
        Directory.CreateDirectory(Path.Combine(Root, "speakers"));
        Environment.SetEnvironmentVariable("MEETINGBUDDY_AUDIO_DEVICES", Root);
    }

    public string Microphone(string name) => Path.Combine(Root, "microphones", name + ".wav");
    public string Speaker(string name) => Path.Combine(Root, "speakers", name + ".wav");

    public static void WriteTone(string path, WaveFormat format, double frequency, double seconds)
    {
        var tone = new SignalGenerator(format.SampleRate, format.Channels) { Frequency = frequency, Gain = 0.4 };
        ISampleProvider samples = tone.Take(TimeSpan.FromSeconds(seconds));
        WaveFileWriter.CreateWaveFile(path, format.Encoding == WaveFormatEncoding.IeeeFloat
            ? samples.ToWaveProvider() : samples.ToWaveProvider16());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MEETINGBUDDY_AUDIO_DEVICES", null);
        Directory.Delete(Root, recursive: true);
    }
}

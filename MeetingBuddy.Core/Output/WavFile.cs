using System.Text;

namespace MeetingBuddy.Core.Output;

// Minimal PCM WAV writer (16-bit mono, 16 kHz).
public static class WavFile
{
    public static void Write16kMono(string path, float[] samples)
    {
        // Two bytes per 16-bit sample; 1 second at 16 kHz gives 32000 bytes.
        var dataSize = samples.Length * 2;
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs);
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size counts everything after this field: 4 bytes "WAVE", 24 bytes of fmt chunk and
        // 8 bytes of data header, plus the data.
        bw.Write(36 + dataSize);
        bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);            // PCM chunk size
        bw.Write((short)1);      // PCM
        bw.Write((short)1);      // mono
        bw.Write(16000);         // sample rate
        bw.Write(16000 * 2);     // byte rate
        bw.Write((short)2);      // block align
        bw.Write((short)16);     // bits per sample
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);
        foreach (var s in samples)
            bw.Write((short)Math.Clamp((int)(s * short.MaxValue), short.MinValue, short.MaxValue));
    }
}

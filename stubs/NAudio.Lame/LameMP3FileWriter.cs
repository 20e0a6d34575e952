// Stand-in for NAudio.Lame's LameMP3FileWriter (NuGet NAudio.Lame, not served here). It has only
// what the capture service calls, and encodes for real by handing the PCM on to the system's LAME
// library (Debian's libmp3lame0).
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame;

public enum LAMEPreset
{
    STANDARD = 1001,
}

/// <summary>Encodes 16-bit PCM written to it as MP3 onto the output stream.</summary>
public sealed class LameMP3FileWriter : IDisposable
{
    private const string Lib = "libmp3lame.so.0";

    private readonly Stream _output;
    private readonly long _startPosition;
    private readonly int _channels;
    private IntPtr _lame;
    private byte[] _mp3 = new byte[16384];

    public LameMP3FileWriter(Stream outStream, WaveFormat format, LAMEPreset quality, object? id3TagData)
    {
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
            throw new ArgumentException("Only 16-bit PCM input is supported.", nameof(format));
        _output = outStream;
        _startPosition = outStream.CanSeek ? outStream.Position : 0;
        _channels = format.Channels;
        _lame = lame_init();
        if (_lame == IntPtr.Zero) throw new InvalidOperationException("LAME could not be initialised.");
        lame_set_in_samplerate(_lame, format.SampleRate);
        lame_set_num_channels(_lame, format.Channels);
        // lame_set_preset answers with the preset it set, so zero is the failure.
        if (lame_set_preset(_lame, (int)quality) == 0 || lame_init_params(_lame) < 0)
        {
            lame_close(_lame);
            throw new InvalidOperationException("LAME rejected the encoder settings.");
        }
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(_lame == IntPtr.Zero, this);
        var pcm = MemoryMarshal.Cast<byte, short>(buffer.AsSpan(offset, count - count % 2)).ToArray();
        var frames = pcm.Length / _channels;
        var needed = frames * 5 / 4 + 7200;
        if (_mp3.Length < needed) _mp3 = new byte[needed];
        var written = lame_encode_buffer_interleaved(_lame, pcm, frames, _mp3, _mp3.Length);
        if (written < 0) throw new IOException($"LAME failed to encode ({written}).");
        _output.Write(_mp3, 0, written);
    }

    public void Flush() => _output.Flush();

    public void Dispose()
    {
        if (_lame == IntPtr.Zero) return;
        try
        {
            var written = lame_encode_flush(_lame, _mp3, _mp3.Length);
            if (written > 0) _output.Write(_mp3, 0, written);
            // The first frame holds a placeholder VBR header; the real one, written over it, gives
            // players the length of the file.
            if (_output.CanSeek)
            {
                var tag = new byte[2880];
                var size = (int)lame_get_lametag_frame(_lame, tag, (nuint)tag.Length);
                if (size > 0 && size <= tag.Length)
                {
                    var end = _output.Position;
                    _output.Position = _startPosition;
                    _output.Write(tag, 0, size);
                    _output.Position = end;
                }
            }
            _output.Flush();
        }
        finally
        {
            lame_close(_lame);
            _lame = IntPtr.Zero;
        }
    }

    [DllImport(Lib)] private static extern IntPtr lame_init();
    [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
    [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
    [DllImport(Lib)] private static extern int lame_set_preset(IntPtr gfp, int preset);
    [DllImport(Lib)] private static extern int lame_init_params(IntPtr gfp);
    [DllImport(Lib)] private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int frames, byte[] mp3, int size);
    [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int size);
    [DllImport(Lib)] private static extern nuint lame_get_lametag_frame(IntPtr gfp, byte[] buffer, nuint size);
    [DllImport(Lib)] private static extern int lame_close(IntPtr gfp);
}

using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Platform.Windows.Audio;

/// <summary>
/// Dual-format pipeline for one capture stream (microphone or system loopback):
///   - the MIX  path: native format  -> 48 kHz / stereo (what gets recorded and heard — lossless, no downsampling)
///   - the TRANSCRIPTION path: native format -> 16 kHz / mono (what transcription consumes)
/// Both paths are fed the same raw WASAPI buffer via <see cref="AddSamples"/>.
/// </summary>
internal sealed class StreamPipeline
{
    /// <summary>
    /// Feeds MixOutput; ReadFully pads with silence so the mixer always gets a full buffer even
    /// when this device delivers nothing.
    /// </summary>
    private readonly BufferedWaveProvider _mixBuffer;
    /// <summary>
    /// ReadFully is false so a read returns only what was captured, which lets ReadTranscription
    /// detect when the buffer is drained.
    /// </summary>
    private readonly BufferedWaveProvider _transBuffer;
    private readonly ISampleProvider _transChain;
    private readonly float[] _readBuf = new float[16000]; // ~1 s of mono scratch space
    private readonly List<float> _accum = new();

    public StreamPipeline(
        SpeakerSource source,
        WaveFormat sourceFormat, int mixRate, int transRate)
    {
        Source = source;

        // --- Mix path (to 48k stereo) ---
        _mixBuffer = new BufferedWaveProvider(sourceFormat)
        {
            ReadFully = true, DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(30)
        };
        ISampleProvider mix = _mixBuffer.ToSampleProvider();
        if (mix.WaveFormat.SampleRate != mixRate)
            mix = new WdlResamplingSampleProvider(mix, mixRate);
        mix = ToStereo(mix);
        // Scaled to 0.85 so two full-scale inputs summed by the mixer clip less often before the
        // PCM clamp.
        mix = new VolumeSampleProvider(mix) { Volume = 0.85f };
        MixOutput = mix;

        // --- Transcription path (mono 16k) ---
        _transBuffer = new BufferedWaveProvider(sourceFormat)
        {
            ReadFully = false, DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(30)
        };
        ISampleProvider t = _transBuffer.ToSampleProvider();
        // Downmixes before resampling, so the resampler works on one channel instead of all of
        // them.
        t = ToMono(t);
        if (t.WaveFormat.SampleRate != transRate)
            t = new WdlResamplingSampleProvider(t, transRate);
        _transChain = t;
    }

    public SpeakerSource Source { get; }
    public ISampleProvider MixOutput { get; }

    public void AddSamples(byte[] buffer, int bytes)
    {
        // Both buffers take the same bytes; each drops data on overflow past 30 s, independent of
        // the other.
        _mixBuffer.AddSamples(buffer, 0, bytes);
        _transBuffer.AddSamples(buffer, 0, bytes);
    }

    /// <summary>Drains the transcription path and returns the available mono samples.</summary>
    public float[] ReadTranscription()
    {
        // One reader at a time: the final flush on stop may run while a capture callback still
        // reads, and both share the resampler, the scratch buffer and the list.
        lock (_accum)
        {
            _accum.Clear();
            int n;
            // Reads in chunks of up to 16000 samples until a short read shows the buffer is empty.
            while ((n = _transChain.Read(_readBuf, 0, _readBuf.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                    _accum.Add(_readBuf[i]);
                if (n < _readBuf.Length) break; // buffer drained
            }
            // Returns Array.Empty when nothing is buffered, so callers can test Length without a null
            // check.
            return _accum.Count == 0 ? Array.Empty<float>() : _accum.ToArray();
        }
    }

    private static ISampleProvider ToStereo(ISampleProvider sp) => sp.WaveFormat.Channels switch
    {
        1 => new MonoToStereoSampleProvider(sp),
        2 => sp,
        _ => new MultiplexingSampleProvider([sp], 2)
    };

    private static ISampleProvider ToMono(ISampleProvider sp) => sp.WaveFormat.Channels switch
    {
        1 => sp,
        2 => new StereoToMonoSampleProvider(sp) { LeftVolume = 0.5f, RightVolume = 0.5f },
        _ => new MultiplexingSampleProvider([sp], 1)
    };
}

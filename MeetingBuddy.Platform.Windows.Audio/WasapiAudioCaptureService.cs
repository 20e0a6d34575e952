/*
 * Records a microphone and an output device's loopback at the same time, feeding each WASAPI
 * buffer into a per-device StreamPipeline. Each capture callback then drains that pipeline's 16
 * kHz mono transcription samples and raises FrameAvailable, tagged with the speaker source and the
 * stopwatch offset. Separately, a background pump thread reads 48 kHz stereo from a mixer over
 * both pipelines, paced by the stopwatch, and converts it to 16-bit PCM for the MP3 writer. Pause
 * and Resume stop and restart that stopwatch, so while paused the pump requests nothing and the
 * callbacks drop incoming buffers.
 */
using NAudio.CoreAudioApi;
using NAudio.Lame;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Models;
using System.Diagnostics;
using System.IO;

namespace MeetingBuddy.Platform.Windows.Audio;

/// <summary>
/// Captures microphone + speakers (WASAPI loopback) concurrently.
///
/// Separation of responsibilities:
///   - Recording & listening (MP3): mixer 48 kHz stereo, clock-paced pump, LAME encoder (≥1 hour).
///   - Transcription: per-stream 16 kHz mono, latency preserved (microphone vs. loopback distinguished in the UI).
///
/// Note on pitch: since everything is preserved at 48 kHz, there is no fixed 16 kHz→48 kHz resampling;
/// the only resampling in the pipeline is the native device sample rate → 48 kHz (mix) or 16 kHz (transcription).
/// </summary>
public sealed class WasapiAudioCaptureService : IAudioCaptureService
{
    private const int MixSampleRate = 48000;
    private const int MixChannels = 2;
    private const int TranscriptionSampleRate = 16000;

    /// <summary>
    /// Serializes Start, Stop, Pause and Resume. The capture callbacks and the pump never take this
    /// lock; they read the volatile flags instead.
    /// </summary>
    private readonly object _sync = new();
    private readonly MMDeviceEnumerator _enumerator = new();

    private WasapiCapture? _micCapture;
    private WasapiLoopbackCapture? _loopbackCapture;
    private LameMP3FileWriter? _mp3Writer;
    private FileStream? _mp3Stream;

    private StreamPipeline? _mic, _loop;
    private MixingSampleProvider? _mixer;
    private Thread? _pumpThread;
    /// <summary>
    /// Counts only unpaused capture time. It paces the pump and stamps frame offsets, and each
    /// StartAsync replaces it with a freshly started one.
    /// </summary>
    private Stopwatch _clock = new();
    private volatile bool _running, _paused;
    private DateTimeOffset _startedAt;
    private string? _mp3Path;

    public bool IsCapturing => _running;
    public bool IsPaused => _paused;
    public event EventHandler<AudioFrame>? FrameAvailable;
    public IReadOnlyList<AudioDeviceInfo> GetInputDevices() => Enumerate(DataFlow.Capture);
    public IReadOnlyList<AudioDeviceInfo> GetOutputDevices() => Enumerate(DataFlow.Render);

    public Task StartAsync(CaptureOptions options, CancellationToken ct = default)
    {
        lock (_sync)
        {
            if (_running) throw new InvalidOperationException("Capture is already running.");

            Directory.CreateDirectory(options.OutputFolder);

            var inputDev = ResolveDevice(DataFlow.Capture, options.InputDeviceId);
            var outputDev = ResolveDevice(DataFlow.Render, options.OutputDeviceId);

            _micCapture = new WasapiCapture(inputDev);
            _loopbackCapture = new WasapiLoopbackCapture(outputDev);

            _mic = new StreamPipeline(SpeakerSource.Me, _micCapture.WaveFormat,
                MixSampleRate, TranscriptionSampleRate);
            _loop = new StreamPipeline(SpeakerSource.Them, _loopbackCapture.WaveFormat,
                MixSampleRate, TranscriptionSampleRate);

            // With ReadFully set, the mixer returns the full count requested and pads with silence
            // when inputs run short, so the pump keeps writing at clock rate even if a device
            // delivers nothing.
            _mixer = new MixingSampleProvider(
                WaveFormat.CreateIeeeFloatWaveFormat(MixSampleRate, MixChannels))
            { ReadFully = true };
            _mixer.AddMixerInput(_mic.MixOutput);
            _mixer.AddMixerInput(_loop.MixOutput);

            // Reset so that a run without MP3 reports a null path rather than the previous run's
            // file.
            _mp3Path = null;

            // MP3 writer: 48 kHz / stereo / 16-bit, LAME "standard" preset
            if (options.RecordMp3)
            {
                // Without an explicit name, the title is sanitized, or "meeting" is used when it
                // is blank, and a timestamp is appended.
                var fileName = options.Mp3FileName ?? BuildFileName(options.Title, "mp3");
                _mp3Path = Path.Combine(options.OutputFolder, fileName);
                try
                {
                    // FileShare.Read lets other programs open the file while it is still being
                    // written.
                    _mp3Stream = new FileStream(_mp3Path, FileMode.Create, FileAccess.Write, FileShare.Read);
                    _mp3Writer = new LameMP3FileWriter(
                        _mp3Stream,
                        new WaveFormat(MixSampleRate, 16, MixChannels),
                        LAMEPreset.STANDARD,
                        id3TagData: null);
                }
                catch
                {
                    // A file or encoder that can't be opened releases the devices and the file again.
                    _mp3Stream?.Dispose(); _mp3Stream = null;
                    _micCapture.Dispose(); _micCapture = null;
                    _loopbackCapture.Dispose(); _loopbackCapture = null;
                    // The pipelines and mixer are dropped so that no half-started state remains
                    // after rethrowing.
                    _mic = _loop = null;
                    _mixer = null;
                    throw;
                }
            }

            // Handlers are attached only after the writer opened, so the failure path above has no
            // subscriptions to undo.
            _micCapture.DataAvailable += OnMicData;
            _loopbackCapture.DataAvailable += OnLoopData;

            _startedAt = DateTimeOffset.Now;
            _clock = Stopwatch.StartNew();
            // This must be set before recording starts: OnData drops buffers while it is false,
            // and the pump loop would exit at once.
            _running = true;
            _micCapture.StartRecording();
            _loopbackCapture.StartRecording();
            _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = "MeetingBuddy.Mp3Pump" };
            _pumpThread.Start();
        }
        return Task.CompletedTask;
    }

    public Task<CaptureResult> StopAsync(CancellationToken ct = default)
    {
        lock (_sync)
        {
            var endedAt = DateTimeOffset.Now;
            // A stop without a running capture touches nothing and reports the last run's path and
            // elapsed time.
            if (!_running)
                return Task.FromResult(new CaptureResult(_mp3Path, _clock.Elapsed, _startedAt, endedAt));

            // Clearing the flag makes OnData ignore late buffers and ends the pump loop. The Join
            // below waits at most 2 s, then continues regardless.
            _running = false;
            _paused = false;
            try { _micCapture?.StopRecording(); } catch { }
            try { _loopbackCapture?.StopRecording(); } catch { }
            _pumpThread?.Join(TimeSpan.FromSeconds(2));

            // Read before the final flush, so the duration excludes the teardown and any paused
            // intervals.
            var duration = _clock.Elapsed;
            _clock.Stop();

            // Emits whatever the transcription paths still hold once the devices have stopped.
            // These events fire while the lock is held.
            FlushTranscription(_mic);
            FlushTranscription(_loop);

            try { _mp3Writer?.Flush(); } catch { }
            _mp3Writer?.Dispose(); _mp3Writer = null;
            try { _mp3Stream?.Dispose(); } catch { }
            _mp3Stream = null;

            // Handlers are detached before disposal so that no callback reaches the nulled
            // pipelines.
            if (_micCapture is not null) { _micCapture.DataAvailable -= OnMicData; _micCapture.Dispose(); _micCapture = null; }
            if (_loopbackCapture is not null) { _loopbackCapture.DataAvailable -= OnLoopData; _loopbackCapture.Dispose(); _loopbackCapture = null; }
            _mic = _loop = null;
            _mixer = null;
            return Task.FromResult(new CaptureResult(_mp3Path, duration, _startedAt, endedAt));
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            // Ignored when not running or already paused. Resume checks only _paused, which Stop
            // clears.
            if (!_running || _paused) return;
            _paused = true;
            _clock.Stop();
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (!_paused) return;
            _paused = false;
            _clock.Start();
        }
    }

    // ---------------- Capture ----------------
    private void OnMicData(object? sender, WaveInEventArgs e) => OnData(_mic, e);
    private void OnLoopData(object? sender, WaveInEventArgs e) => OnData(_loop, e);

    private void OnData(StreamPipeline? pipe, WaveInEventArgs e)
    {
        // The pipe can be null when a callback arrives after Stop cleared _mic and _loop.
        if (pipe is null || !_running || _paused || e.BytesRecorded == 0) return;
        pipe.AddSamples(e.Buffer, e.BytesRecorded);

        // Draining right after each add yields roughly one frame per device buffer; its Offset is
        // the clock at emission, not at capture.
        var mono = pipe.ReadTranscription();
        if (mono.Length > 0)
            EmitFrame(pipe.Source, mono);
    }

    private void FlushTranscription(StreamPipeline? pipe)
    {
        if (pipe is null) return;
        var mono = pipe.ReadTranscription();
        if (mono.Length > 0) EmitFrame(pipe.Source, mono);
    }

    private void EmitFrame(SpeakerSource source, float[] samples)
    {
        // Handlers run synchronously on the calling thread, which is a capture thread or, during
        // the final flush, the StopAsync caller.
        FrameAvailable?.Invoke(this, new AudioFrame
        {
            Source = source,
            Samples = samples,
            SampleRate = TranscriptionSampleRate,
            Offset = _clock.Elapsed
        });
    }

    // ---------------- MP3 pump (clock-paced) ----------------
    private void PumpLoop()
    {
        // One chunk is 4800 frames, that is 9600 float samples or 19200 PCM bytes.
        const int chunkFrames = 4800;                 // 100 ms @ 48 kHz
        var floatBuf = new float[chunkFrames * MixChannels];
        var pcmBytes = new byte[chunkFrames * MixChannels * 2];
        long framesWritten = 0;

        long lastFlushMs = 0;

        while (_running)
        {
            // For example, at 1.5 s elapsed, elapsedFrames is 72000; with 67200 written, behind is
            // 4800 and want is 9600 samples. A larger backlog is capped per pass and drained
            // without sleeping.
            var elapsedFrames = (long)(_clock.Elapsed.TotalSeconds * MixSampleRate);
            var behind = elapsedFrames - framesWritten;
            if (behind <= 0) { Thread.Sleep(5); continue; }

            int want = (int)Math.Min(behind, chunkFrames) * MixChannels;

            int got = _mixer!.Read(floatBuf, 0, want);
            if (got <= 0) { Thread.Sleep(5); continue; }

            int bytes = FloatTo16BitPcm(floatBuf, got, pcmBytes);
            try { _mp3Writer?.Write(pcmBytes, 0, bytes); } catch { /* writer may be closed on stop */ }
            // got counts interleaved samples, so it is divided by the channel count to get frames.
            framesWritten += got / MixChannels;

            // Periodic flush so the file on disk is readable (VLC) even if the process is cut off.
            long now = _clock.ElapsedMilliseconds;
            // The interval uses clock time, so no flush happens while paused.
            if (now - lastFlushMs >= 2000)
            {
                try { _mp3Stream?.Flush(flushToDisk: true); } catch { }
                lastFlushMs = now;
            }
        }
    }

    /// <summary>Converts 32-bit float (-1..1) to 16-bit PCM (LAME input).</summary>
    private static int FloatTo16BitPcm(float[] src, int count, byte[] dst)
    {
        int j = 0;
        for (int i = 0; i < count; i++)
        {
            var s = src[i];
            s = Math.Clamp(s, -1f, 1f);
            // Scaling is by 32767. For example, 0.5 becomes 16383 (0x3FFF), written low byte first
            // as 0xFF then 0x3F; -1 becomes -32767.
            var v = (short)(s * short.MaxValue);
            dst[j++] = (byte)(v & 0xFF);
            dst[j++] = (byte)((v >> 8) & 0xFF);
        }
        // Two bytes per input sample.
        return j;
    }

    // ---------------- Device resolution ----------------
    private MMDevice ResolveDevice(DataFlow flow, string? id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            // An empty id, or one that fails to resolve, falls back to the default multimedia
            // endpoint for the flow.
            try { return _enumerator.GetDevice(id); }
            catch { /* fallback to default */ }
        }
        return _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }

    private List<AudioDeviceInfo> Enumerate(DataFlow flow)
    {
        // This is null when there is no default endpoint or the query throws; then no device is
        // marked as the default.
        string? defaultId = TryGetDefaultId(flow);
        var list = new List<AudioDeviceInfo>();
        foreach (var d in _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            list.Add(new AudioDeviceInfo(d.ID, d.FriendlyName, d.ID == defaultId));
        return list;
    }

    private string? TryGetDefaultId(DataFlow flow)
    {
        try
        {
            if (!_enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
                return null;
            return _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia).ID;
        }
        catch { return null; }
    }

    private static string BuildFileName(string? title, string ext)
    {
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var safe = string.IsNullOrWhiteSpace(title) ? "meeting" : Sanitize(title);
        return $"{safe}_{stamp}.{ext}";
    }

    private static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        // Every invalid file-name character becomes an underscore before trimming.
        return s.Trim();
    }

    public async ValueTask DisposeAsync()
    {
        // Stops a running capture first so the devices and the MP3 file are released, then frees
        // the enumerator.
        if (_running) await StopAsync();
        _enumerator.Dispose();
    }
}

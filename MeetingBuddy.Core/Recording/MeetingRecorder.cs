using System.Collections.Generic;
using System.Text.Json;
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Diarization;
using MeetingBuddy.Core.Models;
using MeetingBuddy.Core.Output;
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.Core.Recording;

/// <summary>
/// Orchestrates a meeting: capture -> transcription -> output. The engines are injected so the
/// recorder is unit-testable without real hardware or a model download.
/// </summary>
public sealed class MeetingRecorder : IAsyncDisposable
{
    private readonly IAudioCaptureService _capture;
    private readonly ITranscriptionService _transcription;
    private readonly ISpeakerDiarizer? _diarizer;
    private readonly Func<TranscriptionQuality, IBatchTranscriber>? _batchFactory;
    private readonly ILiveSpeakerIdentifier? _liveSpeaker;
    private readonly IMaxAccuracyCleanup? _maxAccuracy;
    private MeetingSession? _session;
    private RecorderState _state = RecorderState.Idle;
    private StreamWriter? _transcriptWriter;
    private FileStream? _transcriptStream;
    private readonly object _segLock = new();
    private TranscriptionQuality _quality = TranscriptionQuality.Best;
    /// <summary>16 kHz mono of what "them" said — kept so the cleanup can re-transcribe it.</summary>
    private readonly List<float> _themAudio = new();
    /// <summary>The running whole-meeting cleanup, awaited before the engines are disposed.</summary>
    private Task _cleanup = Task.CompletedTask;

    /// <summary>Raised for each new transcript segment (live preview).</summary>
    public event EventHandler<TranscriptSegment>? SegmentAdded;

    public event EventHandler<RecorderState>? StateChanged;

    /// <summary>Raised when the capture is paused or resumed (pause is instantaneous, no engine delay).</summary>
    public event EventHandler<bool>? PausedChanged;

    /// <summary>Raised once the whole-meeting cleanup has changed the transcript, with the cleaned segments.</summary>
    public event EventHandler<IReadOnlyList<TranscriptSegment>>? TranscriptFinalized;

    /// <summary>Raised when the whole-meeting cleanup has finished or was skipped.</summary>
    public event EventHandler? CleanupCompleted;

    /// <summary>Progress 0..1 for the whole-meeting cleanup.</summary>
    public event EventHandler<CleanupProgress>? CleanupProgressChanged;

    /// <summary>Live input level (0..1) per captured frame — drives the UI meter.</summary>
    public event EventHandler<AudioLevel>? AudioLevel;

    public RecorderState State => _state;
    public MeetingSession? CurrentSession => _session;

    /// <summary>True when speaker identification is wired — the UI hides the toggle otherwise.</summary>
    public bool DiarizationEnabled => _diarizer != null;

    /// <summary>True when whole-meeting cleanup is wired (re-transcription, maximum accuracy or speaker
    /// identification). The UI uses this to show the post-meeting indicator.</summary>
    public bool CleanupEnabled => _diarizer != null || _batchFactory != null || _maxAccuracy != null;

    /// <summary>True while the session is paused. Pausing is instantaneous in both directions —
    /// no recognizer reload, no model load, no latency spike on resume.</summary>
    public bool IsPaused { get; private set; }

    public MeetingRecorder(IAudioCaptureService capture, ITranscriptionService transcription,
        ISpeakerDiarizer? diarizer = null,
        Func<TranscriptionQuality, IBatchTranscriber>? batchTranscriberFactory = null,
        ILiveSpeakerIdentifier? liveSpeaker = null,
        IMaxAccuracyCleanup? maxAccuracy = null)
    {
        _capture = capture;
        _transcription = transcription;
        _diarizer = diarizer;
        _batchFactory = batchTranscriberFactory;
        _liveSpeaker = liveSpeaker;
        _maxAccuracy = maxAccuracy;
    }

    public IReadOnlyList<AudioDeviceInfo> GetInputDevices() => _capture.GetInputDevices();

    public IReadOnlyList<AudioDeviceInfo> GetOutputDevices() => _capture.GetOutputDevices();

    public async Task StartAsync(CaptureOptions options, CancellationToken ct = default)
    {
        if (_state != RecorderState.Idle)
        {
            throw new InvalidOperationException($"Cannot start while {_state}.");
        }

        SetState(RecorderState.Initializing);
        _quality = options.Quality;
        try
        {
            await _transcription.InitializeAsync(ct).ConfigureAwait(false);

            var started = DateTimeOffset.Now;
            var folder = BuildSessionFolder(options.OutputFolder, options.Title, started);
            Directory.CreateDirectory(folder);

            _session = new MeetingSession
            {
                Title = options.Title,
                StartedAt = started,
                OutputFolder = folder,
                MeLabel = string.IsNullOrWhiteSpace(options.MeLabel) ? "Me" : options.MeLabel,
                ThemLabel = string.IsNullOrWhiteSpace(options.ThemLabel) ? "Them" : options.ThemLabel,
            };

            lock (_segLock) _themAudio.Clear();

            // Load the live speaker identifier in the background, never on the audio path.
            if (_liveSpeaker != null)
            {
                // Passing ct to Task.Run means a token cancelled before the task starts skips the
                // load entirely.
                _ = Task.Run(async () =>
                {
                    try { await _liveSpeaker.InitializeAsync(ct).ConfigureAwait(false); _liveSpeaker.Reset(); }
                    catch { /* best effort */ }
                }, ct);
            }

            OpenLiveTranscript(_session);
            _capture.FrameAvailable += OnFrame;
            _transcription.SegmentRecognized += OnSegment;
            // One shared name for the mp3 and the docx, so the artifacts cross-reference on sight.
            var stamp = ArtifactNaming.Stamp(started);
            var runOptions = options with { OutputFolder = folder, Mp3FileName = ArtifactNaming.Audio(stamp) };
            await _capture.StartAsync(runOptions, ct).ConfigureAwait(false);
            SetState(RecorderState.Recording);
        }
        catch
        {
            // Rolling back on failure leaves the recorder Idle with no handlers attached, so
            // StartAsync can be called again.
            _capture.FrameAvailable -= OnFrame;
            _transcription.SegmentRecognized -= OnSegment;
            CloseLiveTranscript();
            _session = null;
            SetState(RecorderState.Idle);
            throw;
        }
    }

    public async Task<MeetingSession> StopAsync(CancellationToken ct = default)
    {
        if (_state != RecorderState.Recording)
        {
            throw new InvalidOperationException($"Cannot stop while {_state}.");
        }
        var session = _session ?? throw new InvalidOperationException("No active session.");

        SetState(RecorderState.Stopping);
        // A paused stop clears the flag and tells listeners first, so the UI never stays in the
        // paused state after the session ends.
        if (IsPaused) { IsPaused = false; PausedChanged?.Invoke(this, false); }
        CaptureResult result;
        try
        {
            try
            {
                result = await _capture.StopAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // Unsubscribing in finally means a failed capture stop still stops further frames
                // reaching the transcriber and buffer.
                _capture.FrameAvailable -= OnFrame;
            }

            // Flushing before unsubscribing lets the last buffered speech arrive through OnSegment and
            // reach the session and live file.
            await _transcription.FlushAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed or cancelled stop still ends the session: the segment handler comes off, the
            // live file is sealed and the recorder returns to Idle, so it can start again.
            _transcription.SegmentRecognized -= OnSegment;
            CloseLiveTranscript();
            SetState(RecorderState.Idle);
            throw;
        }
        _transcription.SegmentRecognized -= OnSegment;

        // Seal the live file before the final transcript is written over it.
        CloseLiveTranscript();

        session.EndedAt = result.EndedAt;
        session.Mp3Path = result.Mp3Path;
        WriteMeetingMetadata(session, result.Duration);

        await File.WriteAllTextAsync(session.TranscriptWorkingPath, TranscriptFormatter.Format(session), ct).ConfigureAwait(false);
        DocxTranscriptWriter.Write(session.TranscriptPath, session);

        // The state returns to Idle before the cleanup starts, so a new meeting may begin while
        // the cleanup still runs on this session.
        SetState(RecorderState.Idle);

        // Finish with a whole-meeting pass that fixes chopped words and speakers.
        StartCleanup(session);

        return session;
    }

    /// <summary>Pause capture without stopping the session — instantaneous.</summary>
    public void Pause()
    {
        if (_state != RecorderState.Recording || IsPaused) return;
        // Capture is frozen before IsPaused is set, so no frame is transcribed past the cut.
        _capture.Pause();            // freeze first: nothing may be transcribed past the cut
        IsPaused = true;
        PausedChanged?.Invoke(this, true);
    }

    /// <summary>Resume a paused session. Instant — the recognizer and recorder pipeline were
    /// never torn down, so there is no catch-up latency.</summary>
    public void Resume()
    {
        if (_state != RecorderState.Recording || !IsPaused) return;
        _capture.Resume();
        IsPaused = false;
        PausedChanged?.Invoke(this, false);
    }

    private void OnFrame(object? sender, AudioFrame frame)
    {
        _transcription.Push(frame);
        RaiseLevel(frame);
        // Keep "them" at 16 kHz mono, padded with silence up to the frame's offset, so the cleanup
        // and the live speaker identification can slice it by time.
        if ((CleanupEnabled || _liveSpeaker != null) && frame.Source == SpeakerSource.Them)
        {
            lock (_segLock)
            {
                // The frame's Offset marks its end, so its start sample is Offset*16000 minus its
                // length; e.g. a 320-sample frame ending at 1.02 s starts at sample 16000. Gaps
                // such as a pause are filled with zeros so a sample index stays equal to
                // time*16000; a start index below Count adds no padding and appends at the tail.
                var idx = (long)(frame.Offset.TotalSeconds * 16000d) - frame.Samples.Length;
                while (_themAudio.Count < idx)
                {
                    _themAudio.Add(0);
                }
                _themAudio.AddRange(frame.Samples);
            }
        }
    }

    /// <summary>Input level for the meter: RMS above a small floor → 0..1.</summary>
    private void RaiseLevel(AudioFrame frame)
    {
        if (AudioLevel is null) return;
        var s = frame.Samples;
        var level = 0f;
        if (s.Length > 0)
        {
            double sum = 0;
            for (var i = 0; i < s.Length; i++) sum += (double)s[i] * s[i];
            var rms = (float)Math.Sqrt(sum / s.Length);
            const float threshold = 0.004f, gain = 14f;
            level = Math.Clamp((rms - threshold) * gain, 0f, 1f);
        }
        AudioLevel(this, new AudioLevel(frame.Source, level));
    }

    private void OnSegment(object? sender, TranscriptSegment seg)
    {
        // Read once into a local so a concurrent StartAsync failure or reset cannot swap the
        // session mid-handler.
        var session = _session;
        if (session is not null && seg.IsFinal)
        {
            if (_liveSpeaker != null && seg.Source == SpeakerSource.Them)
            {
                float[]? slice;
                // Only the copy is taken under the lock; Identify runs outside it so a slow
                // identification does not block OnFrame appending audio.
                lock (_segLock) slice = SliceThemAudio(seg.Start, seg.End);
                if (slice != null)
                {
                    var who = _liveSpeaker.Identify(slice);
                    if (who.HasValue) seg = seg with { Speaker = who.Value };
                }
            }

            // The live engines decode chunks in parallel, so segments arrive out of order.
            // Keep the session truly time-ordered here, inserting from the tail (cheap while
            // the race is only ever a couple of segments wide).
            lock (_segLock)
            {
                // Inserting after every segment with an equal Start keeps arrival order among
                // ties; the text file still gets lines in arrival order, so it may not be
                // time-sorted until the final rewrite.
                var idx = session.Segments.Count;
                while (idx > 0 && session.Segments[idx - 1].Start > seg.Start) idx--;
                session.Segments.Insert(idx, seg);
                AppendLiveTranscript(session, seg);
            }
        }
        // Non-final segments and segments that arrive with no session still reach the live
        // preview, but are never stored or written.
        SegmentAdded?.Invoke(this, seg);
    }

    /// <summary>The "them" audio between two offsets; null when shorter than half a second.
    /// Caller holds the segment lock.</summary>
    private float[]? SliceThemAudio(TimeSpan start, TimeSpan end)
    {
        var from = Math.Clamp((int)(start.TotalSeconds * 16000d), 0, _themAudio.Count);
        // Clamping to `from` keeps the length non-negative when End precedes Start or both run
        // past the buffered audio.
        var to = Math.Clamp((int)(end.TotalSeconds * 16000d), from, _themAudio.Count);
        // 8000 samples is half a second at 16 kHz; shorter slices return null and the segment
        // keeps its speaker.
        if (to - from < 8000) return null;
        var slice = new float[to - from];
        _themAudio.CopyTo(from, slice, 0, to - from);
        return slice;
    }

    // Transcript.txt is written as segments arrive, so a crash still leaves a transcript on disk.
    private void OpenLiveTranscript(MeetingSession session)
    {
        var stamp = ArtifactNaming.Stamp(session.StartedAt);
        var path = Path.Combine(session.OutputFolder, ArtifactNaming.TranscriptTxt(stamp));
        session.TranscriptWorkingPath = path;
        // Fixed up-front so the docx carries the same stamp as the live transcript.
        session.TranscriptPath = Path.Combine(session.OutputFolder, ArtifactNaming.TranscriptDocx(stamp));

        try
        {
            _transcriptStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _transcriptWriter = new StreamWriter(_transcriptStream) { AutoFlush = false };
            _transcriptWriter.Write(TranscriptFormatter.Header(session, includeEnd: false));
            _transcriptWriter.Flush();
            _transcriptStream.Flush(flushToDisk: true);
        }
        catch
        {
            // A locked path must never cost the meeting its recording or its final transcript.
            CloseLiveTranscript();
        }
    }

    private void AppendLiveTranscript(MeetingSession session, TranscriptSegment seg)
    {
        if (_transcriptWriter is null || _transcriptStream is null) return;
        try
        {
            _transcriptWriter.Write(TranscriptFormatter.Line(seg, session.MeLabel, session.ThemLabel));
            _transcriptWriter.Flush();
            _transcriptStream.Flush(flushToDisk: true);
        }
        catch
        {
            // The recording being saved is what matters; a failed recovery write is not fatal.
        }
    }

    private void CloseLiveTranscript()
    {
        try { _transcriptWriter?.Flush(); } catch { /* best effort */ }
        try { _transcriptWriter?.Dispose(); } catch { /* best effort */ }
        try { _transcriptStream?.Dispose(); } catch { /* best effort */ }
        _transcriptWriter = null;
        _transcriptStream = null;
    }

    private void SetState(RecorderState state)
    {
        _state = state;
        StateChanged?.Invoke(this, state);
    }

    /// <summary>Whole-meeting cleanup in the background: re-transcribes and re-labels the "them"
    /// lines and rewrites transcript.txt and the docx; "me" lines are never touched.</summary>
    private void StartCleanup(MeetingSession session)
    {
        if (!CleanupEnabled) return;
        float[] them;
        lock (_segLock)
        {
            // The buffer is copied and cleared under the lock so the background pass owns its own
            // array even if a new meeting starts refilling the buffer.
            them = _themAudio.ToArray();
            _themAudio.Clear();
        }
        // No meaningful remote speech heard.
        if (them.Length < 16_000) { CleanupCompleted?.Invoke(this, EventArgs.Empty); return; }

        _cleanup = Task.Run(async () =>
        {
            var changed = false;
            try
            {
                var sidecarIdentifiedSpeakers = false;
                // --- Maximum-accuracy re-transcription ---
                if (_quality.UsesSidecar() && _maxAccuracy is { IsAvailable: true })
                {
                    // Best quality asks the sidecar to identify speakers as well, which later
                    // suppresses the diarization pass.
                    var identifySpeakers = _quality == TranscriptionQuality.Best;
                    CleanupProgressChanged?.Invoke(this, new CleanupProgress(0.03,
                        identifySpeakers ? "Re-transcribing with large-v3 + speaker ID…" : "Re-transcribing with large-v3…"));
                    var wav = Path.Combine(Path.GetTempPath(), $"mb_them_{Guid.NewGuid():N}.wav");
                    WavFile.Write16kMono(wav, them);
                    try
                    {
                        // Progress runs from 0.03 to 0.95 when speaker ID is included and to 0.85
                        // otherwise, leaving room for the diarization step that then follows at
                        // 0.85.
                        var span = identifySpeakers ? 0.92 : 0.82;
                        var cleaned = await _maxAccuracy.CleanupThemAsync(wav, identifySpeakers, new Progress<double>(p =>
                            CleanupProgressChanged?.Invoke(this, new CleanupProgress(0.03 + p * span,
                                $"Maximum accuracy in progress… {Math.Round(p * 100)}%"))), default).ConfigureAwait(false);
                        // An empty result keeps the live "them" lines instead of erasing them.
                        if (cleaned.Count > 0)
                        {
                            lock (_segLock)
                            {
                                // Only "them" lines are replaced; "me" lines stay as they were
                                // recorded live.
                                session.Segments.RemoveAll(s => s.Source == SpeakerSource.Them);
                                foreach (var seg in cleaned) InsertByStart(session.Segments, seg);
                            }
                            changed = true;
                            sidecarIdentifiedSpeakers = identifySpeakers;
                        }
                    }
                    finally { try { File.Delete(wav); } catch { /* best effort */ } }
                }
                // --- Otherwise: batch transcriber fallback ---
                else if (_batchFactory != null)
                {
                    CleanupProgressChanged?.Invoke(this, new CleanupProgress(0.05, "Re-transcribing the conversation…"));
                    await using var batch = _batchFactory(_quality);
                    var cleaned = await batch.TranscribeAsync(them, SpeakerSource.Them, new Progress<double>(p =>
                        CleanupProgressChanged?.Invoke(this, new CleanupProgress(0.05 + p * 0.80,
                            $"Re-transcribing the conversation… {Math.Round(p * 100)}%"))), default).ConfigureAwait(false);
                    if (cleaned.Count > 0)
                    {
                        lock (_segLock)
                        {
                            session.Segments.RemoveAll(s => s.Source == SpeakerSource.Them);
                            foreach (var seg in cleaned) InsertByStart(session.Segments, seg);
                        }
                        changed = true;
                    }
                }

                // --- Speaker pass: diarization, unless the sidecar already identified speakers. ---
                if (!sidecarIdentifiedSpeakers && _diarizer != null)
                {
                    CleanupProgressChanged?.Invoke(this, new CleanupProgress(0.85, "Identifying speakers…"));
                    var turns = await _diarizer.DiarizeAsync(them, default).ConfigureAwait(false);
                    if (turns.Count > 0)
                    {
                        lock (_segLock)
                        {
                            for (var i = 0; i < session.Segments.Count; i++)
                            {
                                var seg = session.Segments[i];
                                if (seg.Source != SpeakerSource.Them) continue;
                                var who = BestSpeaker(turns, seg.Start, seg.End);
                                if (who != null) session.Segments[i] = seg with { Speaker = who };
                            }
                        }
                        // Any non-empty turn list marks the transcript changed, even if no segment
                        // got a new speaker.
                        changed = true;
                    }
                }

                if (changed)
                {
                    CleanupProgressChanged?.Invoke(this, new CleanupProgress(0.95, "Finalizing transcript…"));
                    List<TranscriptSegment> cleanOrdered;
                    lock (_segLock)
                    {
                        // The ordered copy is taken under the lock so listeners get a snapshot
                        // that later edits to Segments cannot change.
                        cleanOrdered = session.Segments.OrderBy(s => s.Start).ToList();
                    }
                    // Write back to the same transcript.txt so the live file IS the clean one.
                    if (session.TranscriptWorkingPath != null)
                        await File.WriteAllTextAsync(session.TranscriptWorkingPath,
                            TranscriptFormatter.Format(session), default).ConfigureAwait(false);
                    if (session.TranscriptPath != null)
                        DocxTranscriptWriter.Write(session.TranscriptPath, session);
                    TranscriptFinalized?.Invoke(this, cleanOrdered);
                }
            }
            catch { /* best effort: truthful live transcript persists */ }
            finally
            {
                CleanupProgressChanged?.Invoke(this, new CleanupProgress(1, "Done."));
                CleanupCompleted?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    private static void InsertByStart(List<TranscriptSegment> list, TranscriptSegment seg)
    {
        var idx = list.Count;
        while (idx > 0 && list[idx - 1].Start > seg.Start) idx--;
        list.Insert(idx, seg);
    }

    /// <summary>Session metadata beside the recording: title, times, duration and speaker labels.</summary>
    private static void WriteMeetingMetadata(MeetingSession session, TimeSpan duration)
    {
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                title = session.Title, session.StartedAt, session.EndedAt, durationSeconds = duration.TotalSeconds,
                session.MeLabel, session.ThemLabel,
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(session.OutputFolder, ArtifactNaming.MetaFile), json);
        }
        catch { /* metadata is best-effort */ }
    }

    /// <summary>The speaker whose turns overlap the segment most. A zero-length segment
    /// (Start == End) overlaps nothing, so it gets no speaker.</summary>
    private static int? BestSpeaker(IReadOnlyList<SpeakerTurn> turns, TimeSpan start, TimeSpan end)
    {
        double best = 0;
        int? bestSpeaker = null;
        foreach (var t in turns)
        {
            // Overlap is negative or zero for turns that do not intersect, and a strict > keeps
            // the earliest turn on ties, so only a positive overlap picks a speaker.
            var overlap = Math.Min(end.TotalSeconds, t.End.TotalSeconds) - Math.Max(start.TotalSeconds, t.Start.TotalSeconds);
            if (overlap > best) { best = overlap; bestSpeaker = t.Speaker; }
        }
        return bestSpeaker;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first lets an active meeting save its audio and transcripts, and its cleanup
        // finish, before the engines are disposed.
        if (_state == RecorderState.Recording)
        {
            try { await StopAsync().ConfigureAwait(false); } catch { /* best effort */ }
        }
        await _cleanup.ConfigureAwait(false);
        CloseLiveTranscript();
        await _capture.DisposeAsync().ConfigureAwait(false);
        await _transcription.DisposeAsync().ConfigureAwait(false);
        if (_diarizer != null) await _diarizer.DisposeAsync().ConfigureAwait(false);
        if (_liveSpeaker != null) await _liveSpeaker.DisposeAsync().ConfigureAwait(false);
    }

    private static string BuildSessionFolder(string root, string title, DateTimeOffset at)
    {
        var stamp = at.ToString("yyyy-MM-dd_HHmmss");
        // An empty title falls back to "meeting"; the seconds in the stamp keep two same-titled
        // sessions in separate folders unless started within one second.
        var safe = string.IsNullOrWhiteSpace(title) ? "meeting" : Sanitize(title);
        return Path.Combine(root, $"{safe}_{stamp}");
    }

    private static string Sanitize(string s)
    {
        // Every invalid file-name character, including path separators, becomes '_' so the title
        // cannot leave the root folder.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }
}

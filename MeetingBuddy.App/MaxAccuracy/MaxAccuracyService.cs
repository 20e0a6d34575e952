/*
 * Runs a Python sidecar script over a recording and turns its JSON output into transcript
 * segments. IsAvailable checks that both the venv interpreter and the script exist.
 * CleanupThemAsync first prepares the pyannote mirror when diarizing, then builds the arguments
 * and environment and starts the process, forwarding stderr progress lines to the caller. After
 * the process exits, it parses the temp JSON file; the finally block attempts to delete that file
 * whether parsing succeeds, fails or is cancelled.
 */
using System.Diagnostics;
using System.Text.Json;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Models;

namespace MeetingBuddy.App.MaxAccuracy;

/// <summary>
/// Max-accuracy clean-up pass over the "Them" recording. It runs ml/meetingbuddy_transcribe.py in the
/// app's Python venv with the parakeet engine. The sidecar reports progress on stderr
/// ("MBPROGRESS &lt;fraction&gt; ...") and writes its segments to a temporary JSON file, which is read
/// back once the process exits.
/// </summary>
public sealed class MaxAccuracyService : IMaxAccuracyCleanup
{
    /// <summary>
    /// macOS venvs keep the interpreter under bin, while Windows venvs keep python.exe under
    /// Scripts.
    /// </summary>
    private static string VenvPython => OperatingSystem.IsMacOS()
        ? Path.Combine(AppConfig.MlDir, "venv", "bin", "python")
        : Path.Combine(AppConfig.MlDir, "venv", "Scripts", "python.exe");

    private static string SidecarScript => Path.Combine(AppContext.BaseDirectory, "ml", "meetingbuddy_transcribe.py");

    public bool IsAvailable => File.Exists(VenvPython) && File.Exists(SidecarScript);

    public async Task<IReadOnlyList<TranscriptSegment>> CleanupThemAsync(string themWavPath, bool diarize,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (diarize)
            await SidecarProvisioner.EnsurePyannoteMirrorAsync(ct).ConfigureAwait(false);

        // A GUID-based name stops concurrent runs from sharing one output file.
        var outJson = Path.Combine(Path.GetTempPath(), $"mb_max_{Guid.NewGuid():N}.json");
        var psi = new ProcessStartInfo(VenvPython)
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true
        };
        psi.ArgumentList.Add(SidecarScript);
        psi.ArgumentList.Add("--them");
        psi.ArgumentList.Add(themWavPath);
        psi.ArgumentList.Add("--out");
        psi.ArgumentList.Add(outJson);
        psi.ArgumentList.Add("--engine");
        psi.ArgumentList.Add("parakeet");
        if (!diarize) psi.ArgumentList.Add("--no-diarize");
        // HF cache -> the app folder.
        psi.Environment["HF_HOME"] = Path.Combine(AppConfig.MlDir, "hf");
        psi.Environment["HF_HUB_DISABLE_SYMLINKS_WARNING"] = "1";
        // Lets the sidecar reuse the app's already-downloaded pyannote models.
        if (Directory.Exists(AppConfig.PyannoteDir))
            psi.Environment["MB_PYANNOTE_DIR"] = AppConfig.PyannoteDir;

        using var proc = new Process { StartInfo = psi };
        // The handler runs once per stderr line. A line such as "MBPROGRESS 0.42 loading" splits
        // into at most three parts, and 0.42 is reported. A null line at end of stream, or any
        // line without the prefix, is ignored.
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null || progress is null) return;
            if (!e.Data.StartsWith("MBPROGRESS", StringComparison.Ordinal)) return;
            var parts = e.Data.Split(' ', 3);
            if (parts.Length >= 2
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var f))
                progress.Report(f);
        };

        try
        {
            proc.Start();
            proc.BeginErrorReadLine();
            // Stdout is drained even though it is never read, so the child does not stall on a
            // full pipe buffer.
            proc.BeginOutputReadLine();
            try
            {
                await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed so that processes started by the sidecar stop
                // too. The cancellation is then rethrown to the caller.
                try { proc.Kill(entireProcessTree: true); } catch { /* already exited */ }
                throw;
            }

            // A run that wrote no output file yields an empty list, not an exception.
            if (!File.Exists(outJson))
                return Array.Empty<TranscriptSegment>();

            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(outJson, ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // An "error" property or a missing "segments" array also yields an empty list.
            if (root.TryGetProperty("error", out _) || !root.TryGetProperty("segments", out var items))
                return Array.Empty<TranscriptSegment>();

            var segments = new List<TranscriptSegment>();
            foreach (var item in items.EnumerateArray())
            {
                var text = item.GetProperty("text").GetString()?.Trim();
                if (string.IsNullOrEmpty(text)) continue;
                // Any source other than exactly "Me", including null, maps to Them.
                var source = item.GetProperty("source").GetString() == "Me" ? SpeakerSource.Me : SpeakerSource.Them;
                var start = TimeSpan.FromSeconds(item.GetProperty("start").GetDouble());
                var end = TimeSpan.FromSeconds(item.GetProperty("end").GetDouble());
                // The speaker stays null when it is absent or not a number, e.g. "speaker": "A".
                int? speaker = item.TryGetProperty("speaker", out var sp) && sp.ValueKind == JsonValueKind.Number
                    ? sp.GetInt32()
                    : null;
                segments.Add(new TranscriptSegment(source, text, start, end, true, speaker));
            }
            return segments;
        }
        finally
        {
            // Delete failures are swallowed so they cannot replace the returned result or an
            // exception from the try block.
            try { File.Delete(outJson); } catch { /* best effort */ }
        }
    }
}

using System.Diagnostics;
using System.IO.Compression;
using MeetingBuddy.App.Configuration;

namespace MeetingBuddy.App.MaxAccuracy;

/// <summary>
/// Provisions (Settings-gated) and preflights the speaker-ID sidecar. Delegates to the
/// platform provisioning script; if the diarization stack won't install,
/// <see cref="IsProvisioned"/> stays false so max-accuracy falls back to the current
/// balanced behaviour (never a broken state).
/// </summary>
public sealed class SidecarProvisioner
{
    /// <summary>
    /// Reported so the first-run progress bar can show real movement (download bytes
    /// + phase) instead of a frozen 0%. <see cref="Fraction"/> is 0…1; <see cref="Status"/>
    /// is a short human phase label.
    /// </summary>
    public readonly record struct ProvisionProgress(double Fraction, string Status);

    private static string VenvPython =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(AppConfig.MlDir, "venv", "bin", "python")
            : Path.Combine(AppConfig.MlDir, "venv", "Scripts", "python.exe");

    private static string ProvisionScript => Path.Combine(AppContext.BaseDirectory, "ml",
        OperatingSystem.IsMacOS() ? "provision-mac.sh" : "provision-win.ps1");
    private static string SidecarScript => Path.Combine(AppContext.BaseDirectory, "ml", "meetingbuddy_transcribe.py");

    private static string HfHub => Path.Combine(AppConfig.MlDir, "hf", "hub");

    /// <summary>
    /// The diarization bundle is not required here, so a failed mirror still counts as provisioned.
    /// </summary>
    public bool IsProvisioned =>
        File.Exists(VenvPython) &&
        Directory.Exists(Path.Combine(HfHub, "models--istupakov--parakeet-tdt-0.6b-v2-onnx"));

    // ~ what the execution venv + model caches add up to; the progress bar's
    // byte measurement runs against this.
    private static readonly double ExpectedBytes =
        (OperatingSystem.IsMacOS() ? 4.5 : 8.0) * 1024 * 1024 * 1024;

    public async Task ProvisionAsync(IProgress<ProvisionProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(AppConfig.MlDir);
        var status = "Starting…";

        // Byte-measured progress: poll the ml-dir size against the expected total, with
        // the script's phase as the label (download bytes are the real wall-clock cost).
        using var sizePoll = new CancellationTokenSource();
        var poller = Task.Run(async () =>
        {
            while (!sizePoll.IsCancellationRequested)
            {
                var b = DirSize(AppConfig.MlDir);
                // Capped at 0.99 so only the final "Done." report reaches 1.0; 2 GiB measured
                // against 8 GiB on Windows reports 0.25.
                progress.Report(new ProvisionProgress(Math.Min(0.99, b / ExpectedBytes), status));
                // Swallowing the cancellation from Delay lets the loop exit on its next check
                // instead of faulting the poller.
                try { await Task.Delay(1500, sizePoll.Token).ConfigureAwait(false); }
                catch { }
            }
        }, sizePoll.Token);
        try
        {
            var (exe, args) = OperatingSystem.IsMacOS()
                ? ("bash", (new[] { ProvisionScript }))
                : ("powershell", (new[] { "-NoProfile", "-ExecutionPolicy", "Bypass",
                                          "-File", ProvisionScript }));
            // Output callbacks run on other threads and overwrite status, which the poller reads;
            // only the label is affected.
            await RunProcessAsync(exe, args,
                line => { if (TryPhase(line, out var s)) status = s; }, ct).ConfigureAwait(false);

            status = "Downloading speaker-identification models…";
            await EnsurePyannoteMirrorAsync(ct).ConfigureAwait(false);

            // Warm-up pass: transcribing a one-second silent file for "them" pulls the
            // speech models and checks the venv end to end.
            status = "Downloading speech and speaker models…";
            // A unique name keeps concurrent runs from sharing the temp file.
            var silent = Path.Combine(Path.GetTempPath(), $"mb_silent_{Guid.NewGuid():N}.wav");
            // 16,000 zero samples at 16 kHz make one second of silence.
            MeetingBuddy.Core.Output.WavFile.Write16kMono(silent, new float[16_000]);
            try
            {
                var outJson = silent + ".json";
                await RunProcessAsync(VenvPython,
                    new[] { SidecarScript, "--them", silent, "--out", outJson, "--engine", "parakeet" },
                    _ => { }, ct, hfHome: Path.Combine(AppConfig.MlDir, "hf")).ConfigureAwait(false);
                try { File.Delete(outJson); } catch { }
            }
            finally { try { File.Delete(silent); } catch { } }
        }
        finally
        {
            // The poller must be cancelled before it is awaited, or the loop never ends.
            sizePoll.Cancel();
            try { await poller.ConfigureAwait(false); } catch { /* ignore */ }
        }

        progress.Report(new ProvisionProgress(1.0, "Done."));
    }

    /// <summary>
    /// Maps the provision script's progress lines to user-facing phase labels.
    /// </summary>
    private static bool TryPhase(string line, out string status)
    {
        status = "";
        if (line.Contains("downloading uv", StringComparison.OrdinalIgnoreCase)) status = "Preparing the setup tool…";
        else if (line.Contains("Python 3.12 venv", StringComparison.OrdinalIgnoreCase)) status = "Setting up Python…";
        else if (line.Contains("installing torch", StringComparison.OrdinalIgnoreCase)) status = "Downloading the GPU runtime…";
        else if (line.Contains("faster-whisper", StringComparison.OrdinalIgnoreCase)) status = "Downloading speech + speaker libraries…";
        else if (line.Contains("verifying", StringComparison.OrdinalIgnoreCase)) status = "Verifying the install…";
        // First match wins, and an unmatched line leaves the previous label in place.
        return status.Length > 0;
    }

    /// <summary>
    /// Fetch the diarization bundle into PyannoteDir if not already there.
    /// </summary>
    public static async Task EnsurePyannoteMirrorAsync(CancellationToken ct = default)
    {
        // Never throws: any failure leaves the download deferred.
        try
        {
            // config.yaml is the marker of a finished extraction; without it the whole bundle is
            // fetched again.
            if (File.Exists(Path.Combine(AppConfig.PyannoteDir, "config.yaml"))) return;

            var zip = Path.Combine(Path.GetTempPath(), $"pyannote_{Guid.NewGuid():N}.zip");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var resp = await http.GetAsync(AppConfig.PyannoteMirrorUrl,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // The using block closes the zip before extraction opens it.
                await using var fs = File.Create(zip);
                await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
            }

            Directory.CreateDirectory(AppConfig.PyannoteDir);
            ZipFile.ExtractToDirectory(zip, AppConfig.PyannoteDir, overwriteFiles: true);
            try { File.Delete(zip); } catch { }
        }
        catch { /* ignore — deferred provisioning */ }
    }

    private static async Task RunProcessAsync(string exe, string[] args,
        Action<string> onLine, CancellationToken ct, string? hfHome = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (hfHome is not null)
        {
            // Points the model caches under MlDir, where IsProvisioned looks for the model.
            psi.Environment["HF_HOME"] = hfHome;
            psi.Environment["HF_HUB_DISABLE_SYMLINKS_WARNING"] = "1";
            // Left unset when the mirror failed, since the bundle download never throws.
            if (Directory.Exists(AppConfig.PyannoteDir))
                psi.Environment["MB_PYANNOTE_DIR"] = AppConfig.PyannoteDir;
        }

        using var proc = new Process { StartInfo = psi };
        // Both streams feed onLine, so phase markers are recognised on stdout or stderr.
        proc.OutputDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // WaitForExitAsync only stops waiting on cancellation; this kills the script and its
        // children.
        await using var reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);

        // A failed step propagates out of ProvisionAsync after the poller stops, so "Done." is
        // never reported.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                $"Provisioning step '{Path.GetFileName(exe)}' failed (exit {proc.ExitCode}).");
    }

    private static double DirSize(string dir)
    {
        // A missing directory measures as 0.
        try
        {
            double total = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Files removed mid-enumeration are skipped.
                try { total += new FileInfo(f).Length; } catch { /* ignore */ }
            }
            return total;
        }
        catch { return 0; }
    }
}

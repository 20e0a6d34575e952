/*
 * Keeps Whisper and Silero VAD model files in a per-user local app-data folder and downloads any
 * that are missing. Each download streams into a ".part" file and is renamed into place only after
 * the copy completes. That way the existence check that skips downloading never sees a
 * half-written file.
 */
using Whisper.net.Ggml;

namespace MeetingBuddy.Core.Transcription;

public static class WhisperModels
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeetingBuddy", "models");

    /// <summary>
    /// The enum name is lowercased, so GgmlType.SmallEn maps to ggml-smallen.bin.
    /// </summary>
    public static string PathFor(GgmlType type) => Path.Combine(Dir, $"ggml-{type.ToString().ToLowerInvariant()}.bin");

    public static bool Exists(GgmlType type) => File.Exists(PathFor(type));

    /// <summary>
    /// A caller-supplied modelPath replaces the default location, but the download still fetches
    /// the unquantized model of the given type.
    /// </summary>
    public static async Task<string> EnsureAsync(GgmlType type, string? modelPath = null, CancellationToken ct = default)
    {
        var path = modelPath ?? PathFor(type);
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".part";
        await using (var src = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(type, QuantizationType.NoQuantization, ct).ConfigureAwait(false))
        await using (var dst = File.Create(tmp))
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    public static string SileroVadPath => Path.Combine(Dir, "ggml-silero-vad.bin");

    public static async Task<string> EnsureSileroVadAsync(CancellationToken ct = default)
    {
        var path = SileroVadPath;
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Dir);
        var tmp = path + ".part";
        await using (var src = await WhisperGgmlDownloader.Default.GetGgmlSileroVadModelAsync(SileroVadType.V6_2_0, ct).ConfigureAwait(false))
        await using (var dst = File.Create(tmp))
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
        return path;
    }
}

using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.Core.Diarization;

/// <summary>
/// The two models speaker diarization needs (pyannote segmentation and a speaker embedding),
/// kept beside the Whisper models and downloaded on first use.
/// </summary>
public static class DiarizationModels
{
    private const string SegmentationUrl =
        "https://huggingface.co/csukuangfj/sherpa-onnx-pyannote-segmentation-3-0/resolve/main/model.onnx";
    private const string EmbeddingUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/3dspeaker_speech_eres2net_base_sv_zh-cn_3dspeaker_16k.onnx";

    public static string SegmentationPath => Path.Combine(WhisperModels.Dir, "pyannote-segmentation-3-0.onnx");
    public static string EmbeddingPath => Path.Combine(WhisperModels.Dir, "3dspeaker-eres2net-base-16k.onnx");

    public static async Task<(string Segmentation, string Embedding)> EnsureAsync(CancellationToken ct = default)
    {
        var seg = await EnsureFileAsync(SegmentationPath, SegmentationUrl, ct).ConfigureAwait(false);
        var emb = await EnsureFileAsync(EmbeddingPath, EmbeddingUrl, ct).ConfigureAwait(false);
        return (seg, emb);
    }

    private static async Task<string> EnsureFileAsync(string path, string url, CancellationToken ct)
    {
        // As with the Whisper models, an existing file counts as complete, and a download lands
        // under ".part" first so a failed one never passes that check.
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".part";
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        await using (var src = await http.GetStreamAsync(url, ct).ConfigureAwait(false))
        await using (var dst = File.Create(tmp))
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
        return path;
    }
}

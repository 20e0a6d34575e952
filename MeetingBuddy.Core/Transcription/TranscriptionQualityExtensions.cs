using MeetingBuddy.Core.Models;
using Whisper.net.Ggml;

namespace MeetingBuddy.Core.Transcription;

public static class TranscriptionQualityExtensions
{
    // Live always runs on the fast model — a recording session may never share the
    // device with a heavy per-window decode.
    public const GgmlType LiveModel = GgmlType.SmallEn;

    /// <summary>
    /// Any other quality value falls back to the small English model.
    /// </summary>
    public static GgmlType ToModel(this TranscriptionQuality quality) => quality switch
    {
        TranscriptionQuality.Good => GgmlType.SmallEn,
        TranscriptionQuality.Best => GgmlType.LargeV3Turbo,
        _ => GgmlType.SmallEn
    };

    /// <summary>
    /// The in-process model for this quality given the active backend. "Best" only
    /// earns the full model on GPU; on CPU it steps down to the medium English model.
    /// </summary>
    public static GgmlType ToModel(this TranscriptionQuality quality, bool gpuActive)
        => quality == TranscriptionQuality.Best && !gpuActive
            ? GgmlType.MediumEn
            : quality.ToModel();

    /// <summary>Whether Best+this machine is served by the optional helper sidecar.</summary>
    public static bool UsesSidecar(this TranscriptionQuality quality)
        => quality == TranscriptionQuality.Best;
}

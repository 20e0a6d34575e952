using SherpaOnnx;

namespace MeetingBuddy.Core.Diarization;

public readonly record struct SpeakerTurn(int Speaker, TimeSpan Start, TimeSpan End);

/// <summary>
/// Offline speaker diarization (pyannote segmentation + speaker embedding + clustering)
/// over a whole recording. Finds who spoke and when.
/// </summary>
public sealed class SpeakerDiarizer : IDisposable
{
    /// <summary>
    /// Input must already be resampled to this rate; Diarize does no conversion.
    /// </summary>
    public const int RequiredSampleRate = 16000;

    private readonly OfflineSpeakerDiarization _sd;

    /// <param name="numSpeakers">
    /// Known speaker count (> 0);
    /// pass 0 to auto-cluster with <paramref name="clusterThreshold"/>.
    /// </param>
    public SpeakerDiarizer(string segmentationModelPath, string embeddingModelPath,
                           int numSpeakers = 0, float clusterThreshold = 0.5f)
    {
        var cfg = new OfflineSpeakerDiarizationConfig();
        cfg.Segmentation.Pyannote.Model = segmentationModelPath;
        cfg.Embedding.Model = embeddingModelPath;
        // A positive count fixes the cluster count and the threshold is ignored; otherwise the
        // threshold alone decides how many speakers emerge.
        if (numSpeakers > 0) cfg.Clustering.NumClusters = numSpeakers;
        else cfg.Clustering.Threshold = clusterThreshold;
        _sd = new OfflineSpeakerDiarization(cfg);
    }

    /// <summary>
    /// Turns come back in the order sherpa reports them, with seconds converted to TimeSpan, e.g.
    /// 2.5 becomes 00:00:02.5.
    /// </summary>
    public IReadOnlyList<SpeakerTurn> Diarize(float[] samples16kMono)
    {
        var segs = _sd.Process(samples16kMono);
        // Presized to the segment count since every segment maps to exactly one turn.
        var list = new List<SpeakerTurn>(segs.Length);
        foreach (var s in segs)
            list.Add(new SpeakerTurn(s.Speaker,
                TimeSpan.FromSeconds(s.Start), TimeSpan.FromSeconds(s.End)));
        return list;
    }

    /// <summary>
    /// Frees the native sherpa handle; the instance is unusable after this.
    /// </summary>
    public void Dispose() => _sd.Dispose();
}

// Stand-in for the SherpaOnnx speaker diarization engine (NuGet org.k2fsa.sherpa.onnx, not served
// here). It has only what MeetingBuddy.Core's SpeakerDiarizer calls. It loads no model: it needs
// the model files to exist, as the engine does, and then finds speech regions by their energy and
// groups them into speakers by their pitch.
namespace SherpaOnnx;

public sealed class OfflineSpeakerDiarizationConfig
{
    public SegmentationConfig Segmentation { get; } = new();
    public EmbeddingConfig Embedding { get; } = new();
    public ClusteringConfig Clustering { get; } = new();
}

public sealed class SegmentationConfig
{
    public PyannoteConfig Pyannote { get; } = new();
}

public sealed class PyannoteConfig
{
    public string Model { get; set; } = "";
}

public sealed class EmbeddingConfig
{
    public string Model { get; set; } = "";
}

public sealed class ClusteringConfig
{
    /// <summary>A positive count fixes the number of speakers; otherwise Threshold decides.</summary>
    public int NumClusters { get; set; } = -1;
    /// <summary>Distance, in octaves of pitch, under which two groups are the same speaker.</summary>
    public float Threshold { get; set; } = 0.5f;
}

public sealed class OfflineSpeakerDiarizationSegment
{
    public float Start { get; init; }
    public float End { get; init; }
    public int Speaker { get; init; }
}

public sealed class OfflineSpeakerDiarization : IDisposable
{
    private const int SampleRate = 16000;
    private const int FrameSamples = 320;      // 20 ms
    private const int MaxGapFrames = 15;       // pauses under 300 ms stay inside one region
    private const int MinRegionFrames = 15;    // regions under 300 ms are dropped

    private readonly int _numClusters;
    private readonly float _threshold;

    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config)
    {
        foreach (var model in new[] { config.Segmentation.Pyannote.Model, config.Embedding.Model })
            if (!File.Exists(model))
                throw new FileNotFoundException($"Model file not found: {model}", model);
        _numClusters = config.Clustering.NumClusters;
        _threshold = config.Clustering.Threshold;
    }

    public OfflineSpeakerDiarizationSegment[] Process(float[] samples)
    {
        var regions = FindSpeech(samples);
        var pitch = regions.Select(r => Pitch(samples, r.Start, r.End)).ToArray();
        var labels = Cluster(pitch);
        return regions.Select((r, i) => new OfflineSpeakerDiarizationSegment
        {
            Start = r.Start / (float)SampleRate,
            End = r.End / (float)SampleRate,
            Speaker = labels[i],
        }).ToArray();
    }

    /// <summary>Sample ranges whose 20 ms frames stand above a tenth of the loudest frame.</summary>
    private static List<(int Start, int End)> FindSpeech(float[] samples)
    {
        var frames = samples.Length / FrameSamples;
        var rms = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var i = f * FrameSamples; i < (f + 1) * FrameSamples; i++) sum += samples[i] * samples[i];
            rms[f] = Math.Sqrt(sum / FrameSamples);
        }
        var threshold = Math.Max(0.005, 0.1 * (frames > 0 ? rms.Max() : 0));

        var regions = new List<(int Start, int End)>();
        int start = -1, lastVoiced = -1;
        for (var f = 0; f <= frames; f++)
        {
            var voiced = f < frames && rms[f] >= threshold;
            if (voiced && start < 0) start = f;
            if (voiced) lastVoiced = f;
            if (start >= 0 && (f == frames || (!voiced && f - lastVoiced > MaxGapFrames)))
            {
                if (lastVoiced + 1 - start >= MinRegionFrames)
                    regions.Add((start * FrameSamples, (lastVoiced + 1) * FrameSamples));
                start = -1;
            }
        }
        return regions;
    }

    /// <summary>Median pitch of a region in octaves (log2 Hz) by autocorrelation, NaN when unvoiced.</summary>
    private static double Pitch(float[] s, int start, int end)
    {
        const int window = 640, hop = 640, minLag = SampleRate / 400, maxLag = SampleRate / 60;
        var found = new List<double>();
        for (var w = start; w + window + maxLag <= end; w += hop)
        {
            double energy = 0;
            for (var i = w; i < w + window; i++) energy += s[i] * s[i];
            if (energy <= 0) continue;
            double best = 0;
            var bestLag = 0;
            for (var lag = minLag; lag <= maxLag; lag++)
            {
                double r = 0;
                for (var i = w; i < w + window; i++) r += s[i] * s[i + lag];
                if (r > best) { best = r; bestLag = lag; }
            }
            if (best / energy > 0.5) found.Add(Math.Log2(SampleRate / (double)bestLag));
        }
        if (found.Count == 0) return double.NaN;
        found.Sort();
        return found[found.Count / 2];
    }

    /// <summary>
    /// Average-linkage grouping of the regions' pitches; speakers are numbered in order of their
    /// first region. Unvoiced regions join the first speaker.
    /// </summary>
    private int[] Cluster(double[] pitch)
    {
        var groups = Enumerable.Range(0, pitch.Length).Where(i => !double.IsNaN(pitch[i]))
            .Select(i => new List<int> { i }).ToList();
        while (groups.Count > 1)
        {
            int a = 0, b = 1;
            var nearest = double.MaxValue;
            for (var i = 0; i < groups.Count; i++)
                for (var j = i + 1; j < groups.Count; j++)
                {
                    var d = Math.Abs(groups[i].Average(k => pitch[k]) - groups[j].Average(k => pitch[k]));
                    if (d < nearest) { nearest = d; a = i; b = j; }
                }
            var done = _numClusters > 0 ? groups.Count <= _numClusters : nearest >= _threshold;
            if (done) break;
            groups[a].AddRange(groups[b]);
            groups.RemoveAt(b);
        }

        var labels = new int[pitch.Length];
        var order = groups.OrderBy(g => g.Min()).ToList();
        for (var g = 0; g < order.Count; g++)
            foreach (var i in order[g]) labels[i] = g;
        return labels;
    }

    public void Dispose()
    {
    }
}

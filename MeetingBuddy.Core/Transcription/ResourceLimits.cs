namespace MeetingBuddy.Core.Transcription;

/// <summary>
/// Slider-driven caps on how much of the machine the transcription engines may take,
/// so the rest of the system stays responsive. Applied at passes and engine creation.
/// </summary>
public static class ResourceLimits
{
    /// <summary>Fraction of CPU threads for an initiated run (worker count shares the pool).</summary>
    public static double CpuFraction { get; set; } = 0.75;

    /// <summary>Fraction of GPU committed; the remainder is only a busy-slower hint.</summary>
    public static double GpuFraction { get; set; } = 0.75;

    /// <summary>Thread count for one of <paramref name="workers"/> concurrent runs.</summary>
    public static int Threads(int workers = 1)
    {
        // Clamping keeps at least 5% of the cores in play; on 8 cores at 0.75 the pool is 6
        // threads, so two workers get 3 each.
        var pool = (int)Math.Floor(Environment.ProcessorCount * Math.Clamp(CpuFraction, 0.05, 1.0));
        // Never returns below one thread, even when workers outnumber the pool or workers is zero
        // or negative.
        return Math.Max(1, pool / Math.Max(1, workers));
    }

    /// <summary>
    /// Extra delay after a busy chunk so the GPU is free at least
    /// (1 - fraction) of wall time. Zero at 100%.
    /// </summary>
    public static TimeSpan GpuCooldown(TimeSpan busy)
    {
        var f = Math.Clamp(GpuFraction, 0.05, 1.0);
        // At 0.75 a 300 ms busy chunk earns 100 ms of cooldown, leaving the GPU idle a quarter of
        // wall time.
        return f >= 1.0 ? TimeSpan.Zero : busy * (1.0 / f - 1.0);
    }
}

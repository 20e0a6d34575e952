/*
 * Picks which Whisper.net native runtimes may load and in what order, and reports which one
 * actually loaded. IsGpuActive reads that loaded name, so it stays false until a library has
 * loaded.
 */
using Whisper.net.LibraryLoader;

namespace MeetingBuddy.Core.Transcription;

public static class TranscriptionRuntime
{
    public static void UseGpu(bool enabled)
    {
        RuntimeOptions.RuntimeLibraryOrder = enabled
            ? new List<RuntimeLibrary>
            {
                // GPU runtimes first, with the CPU builds as a fallback.
                RuntimeLibrary.Cuda,
                RuntimeLibrary.Vulkan,
                RuntimeLibrary.CoreML,
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx
            }
            : new List<RuntimeLibrary> { RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx };
    }

    public static string? LoadedBackend => RuntimeOptions.LoadedLibrary?.ToString();
    /// <summary>
    /// Only names containing Cuda or Vulkan count as GPU, so a CoreML or CPU load reports false.
    /// </summary>
    public static bool IsGpuActive =>
        LoadedBackend is { } b && (b.Contains("Cuda", StringComparison.OrdinalIgnoreCase)
                                   || b.Contains("Vulkan", StringComparison.OrdinalIgnoreCase));
}

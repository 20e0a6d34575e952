using System.Diagnostics;
using System.Runtime.CompilerServices;
using MeetingBuddy.Core.Transcription;
using Whisper.net.Ggml;

namespace MeetingBuddy.Tests;

/// <summary>
/// Every test runs with its own local data folder (settings.json, models), never the user's, and
/// with the tiny generated Whisper model where the program looks for its models.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void UseTestDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mb-data-").FullName);

    private static readonly object Gate = new();

    public static string RepoFile(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, relative)))
                return Path.Combine(dir.FullName, relative);
        throw new FileNotFoundException(relative);
    }

    /// <summary>Writes the generated model at WhisperModels.PathFor(type), once.</summary>
    public static void EnsureWhisperModel(GgmlType type)
    {
        lock (Gate)
        {
            var path = WhisperModels.PathFor(type);
            if (File.Exists(path)) return;
            Directory.CreateDirectory(WhisperModels.Dir);
            using var p = Process.Start("python3", [RepoFile("stubs/whisper/make_model.py"), path])!;
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }
}

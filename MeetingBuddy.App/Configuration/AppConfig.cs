using System.Text.Json;
using System.Text.Json.Nodes;
using MeetingBuddy.Core.Summarization;
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.App.Configuration;

// Resolved at runtime: Claude API key (environment variable or a local settings.json) and the summarization
// model. Preferences are read from and written to the local settings.json.
public static class AppConfig
{
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeetingBuddy", "settings.json");

    /// <summary>
    /// The environment variable wins over the stored key; blank or whitespace values fall through
    /// to settings.
    /// </summary>
    public static string ResolveApiKey()
    {
        var fromEnv = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv;
        }
        return ReadSetting("ApiKey");
    }

    public static string? ApiKey => ReadSetting("ApiKey");

    public static string SummaryModel => ReadSetting("SummaryModel") is { Length: > 0 } m ? m : "claude-opus-4-8";

    // Claude Messages API endpoint, overridable in settings.
    public static string ClaudeApiUrl => ReadSetting("ClaudeApiUrl") is { Length: > 0 } u
        ? u : ClaudeSummaryService.Endpoint;

    public static TranscriptionQuality TranscriptionQuality =>
        Enum.TryParse<TranscriptionQuality>(ReadSetting("TranscriptionQuality"), out var q)
            ? q : TranscriptionQuality.Best;

    /// <summary>
    /// Defaults to true: only an explicit "false" turns the GPU off; a missing or unparsable value
    /// keeps it on.
    /// </summary>
    public static bool UseGpu => !(bool.TryParse(ReadSetting("UseGpu"), out var g) && !g);

    public static int CpuPercent
    {
        get
        {
            if (!int.TryParse(ReadSetting("CpuPercent"), out var v))
            {
                v = 75;
            }
            // A missing or non-numeric value becomes 75; anything else is held within 10 to 90, so
            // 5 reads as 10 and 120 as 90.
            return Math.Clamp(v, 10, 90);
        }
    }

    public static int GpuPercent
    {
        get
        {
            if (!int.TryParse(ReadSetting("GpuPercent"), out var v))
            {
                v = 75;
            }
            return Math.Clamp(v, 10, 90);
        }
    }

    /// <summary>
    /// Off unless the stored value parses as true.
    /// </summary>
    public static bool AutoRecord => bool.TryParse(ReadSetting("AutoRecord"), out var a) && a;

    public static string? OutputFolder => ReadSetting("OutputFolder") is { Length: > 0 } o ? o : null;

    /// <summary>
    /// Same rule as UseGpu: updates stay on unless the file holds an explicit "false".
    /// </summary>
    public static bool AutoUpdate => !(bool.TryParse(ReadSetting("AutoUpdate"), out var a) && !a);

    // Where the optional speaker-diarization model is stored.
    public static string MlDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingBuddy", "ml");
    public static string PyannoteDir => Path.Combine(MlDir, "pyannote");

    // Download URL for the diarization model, overridable in settings.
    public static string PyannoteMirrorUrl => ReadSetting("PyannoteMirrorUrl") is { Length: > 0 } m
        ? m : "https://downloads.example/MeetingBuddy/models/pyannote-3.1.zip";

    /// <summary>
    /// An absent or bad value reads as MinValue, i.e. a check counts as never run.
    /// </summary>
    public static DateTimeOffset LastUpdateCheck =>
        DateTimeOffset.TryParse(ReadSetting("LastUpdateCheck"), out var t) ? t : DateTimeOffset.MinValue;

    // Update manifest endpoints; macOS has its own manifest.
    public static string DefaultManifestUrl => OperatingSystem.IsMacOS()
        ? "https://downloads.example/MeetingBuddy/latest-mac.json"
        : "https://downloads.example/MeetingBuddy/latest.json";
    public static string UpdateManifestUrl => ReadSetting("UpdateManifestUrl") is { Length: > 0 } u ? u : DefaultManifestUrl;

    public static void SaveTranscriptionPreferences(TranscriptionQuality quality, bool useGpu, int cpuPercent, int gpuPercent)
        => MutateSettings(root =>
        {
            root["TranscriptionQuality"] = quality.ToString();
            root["UseGpu"] = useGpu;
            // Clamped on save with the same 10 to 90 range the getters apply, so the file matches
            // what is read back.
            root["CpuPercent"] = Math.Clamp(cpuPercent, 10, 90);
            root["GpuPercent"] = Math.Clamp(gpuPercent, 10, 90);
        });

    public static void SaveAutoRecord(bool autoRecord) => MutateSettings(root => root["AutoRecord"] = autoRecord);

    public static void SaveOutputFolder(string? folder) => MutateSettings(root => root["OutputFolder"] = folder);

    public static void SaveApiKey(string? key) => MutateSettings(root =>
    {
        // A blank key removes the entry rather than storing an empty string, so the property reads
        // as unset.
        if (string.IsNullOrWhiteSpace(key))
        {
            root.Remove("ApiKey");
            return;
        }
        root["ApiKey"] = key.Trim();
    });

    public static void SaveAutoUpdate(bool autoUpdate) => MutateSettings(root => root["AutoUpdate"] = autoUpdate);

    public static void SaveMaxAccuracy(bool on) => MutateSettings(root => root["MaxAccuracy"] = on);

    /// <summary>
    /// Round-trip "o" format so LastUpdateCheck parses it back with its offset.
    /// </summary>
    public static void SaveLastUpdateCheck(DateTimeOffset at) => MutateSettings(root => root["LastUpdateCheck"] = at.ToString("o"));

    // Edits settings.json in place (parse what's there, change one key, write back) — preserves unknown keys.
    private static void MutateSettings(Action<JsonObject> mutate)
    {
        try
        {
            JsonObject root;
            if (File.Exists(SettingsPath))
            {
                // A file whose root is not an object, or that is not JSON at all, is replaced by an
                // empty one, dropping its contents on the next write.
                try { root = JsonNode.Parse(File.ReadAllText(SettingsPath)) as JsonObject ?? new JsonObject(); }
                catch (JsonException) { root = new JsonObject(); }
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                root = new JsonObject();
            }
            mutate(root);
            // Writes the whole document back in one call; a failure anywhere leaves the key
            // unsaved with no error shown.
            File.WriteAllText(SettingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Persisting a setting is best-effort; never crash the app over it.
        }
    }

    /// <summary>
    /// Rereads the file on every call, so each property reflects the latest save, at the cost of a
    /// read and parse per access.
    /// </summary>
    private static string? ReadSetting(string key)
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                if (doc.RootElement.TryGetProperty(key, out var element))
                {
                    // Booleans come back as "true"/"false", a JSON null as unset and numbers as
                    // their raw JSON text, so callers can parse every kind of value as a string.
                    return element.ValueKind switch
                    {
                        JsonValueKind.String => element.GetString(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Null => null,
                        _ => element.GetRawText()
                    };
                }
            }
        }
        catch
        {
            // Missing or unreadable config reads as unset.
        }
        return null;
    }
}

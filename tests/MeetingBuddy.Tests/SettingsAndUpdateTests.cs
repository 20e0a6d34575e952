/*
 * Tests AppConfig settings and UpdateService. Both classes are in the "Settings" xUnit collection
 * because they share the one settings file, so they never run at the same time. AppConfigTests
 * checks the defaults with no file, values clamped to their range, trimmed and cleared values, and
 * that keys the code does not know survive a save. UpdateServiceTests runs a local HttpListener
 * that serves the files in _files. It points the settings at a manifest there, then checks which
 * versions are offered and that a download is kept only when its SHA-256 matches.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.App.Update;
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.Tests;

[Collection("Settings")]
public class AppConfigTests
{
    [Fact]
    public void Settings_read_their_defaults_then_what_was_saved_clamped_to_range()
    {
        // With the settings file gone, every read below must return its default.
        if (File.Exists(AppConfig.SettingsPath)) File.Delete(AppConfig.SettingsPath);
        Assert.Equal(TranscriptionQuality.Best, AppConfig.TranscriptionQuality);
        Assert.True(AppConfig.UseGpu);
        Assert.Equal((75, 75), (AppConfig.CpuPercent, AppConfig.GpuPercent));
        Assert.Null(AppConfig.OutputFolder);
        Assert.Null(AppConfig.ApiKey);
        Assert.True(AppConfig.AutoUpdate);
        Assert.False(AppConfig.AutoRecord);
        Assert.Equal(DateTimeOffset.MinValue, AppConfig.LastUpdateCheck);
        Assert.Equal("https://api.anthropic.com/v1/messages", AppConfig.ClaudeApiUrl);

        Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.SettingsPath)!);
        // A key the app does not know, which must survive later saves, and a CPU value that is not
        // a number.
        File.WriteAllText(AppConfig.SettingsPath, """{"Theme":"dark","CpuPercent":"lots"}""");
        // 5 % CPU and 120 % GPU are out of range; the reads below expect 10 and 90.
        AppConfig.SaveTranscriptionPreferences(TranscriptionQuality.Good, useGpu: false, cpuPercent: 5, gpuPercent: 120);
        AppConfig.SaveOutputFolder("/meetings");
        // The API key is stored trimmed, and a key of only spaces reads back as null.
        AppConfig.SaveApiKey("  sk-key  ");
        AppConfig.SaveAutoUpdate(false);
        var checkedAt = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
        AppConfig.SaveLastUpdateCheck(checkedAt);

        Assert.Equal(TranscriptionQuality.Good, AppConfig.TranscriptionQuality);
        Assert.False(AppConfig.UseGpu);
        Assert.Equal((10, 90), (AppConfig.CpuPercent, AppConfig.GpuPercent));
        Assert.Equal("/meetings", AppConfig.OutputFolder);
        Assert.Equal("sk-key", AppConfig.ApiKey);
        Assert.False(AppConfig.AutoUpdate);
        Assert.Equal(checkedAt, AppConfig.LastUpdateCheck);
        Assert.Equal("dark", (string?)JsonNode.Parse(File.ReadAllText(AppConfig.SettingsPath))!["Theme"]);

        AppConfig.SaveApiKey(" ");
        Assert.Null(AppConfig.ApiKey);
        AppConfig.SaveOutputFolder(null);
        Assert.Null(AppConfig.OutputFolder);
    }
}

[Collection("Settings")]
public class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _base;

    public UpdateServiceTests()
    {
        // A random port between 20000 and 60000 lowers the chance of clashing with a port already
        // in use.
        var port = Random.Shared.Next(20000, 60000);
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        // A background loop answers each request with the bytes stored for its path, or 404 with
        // an empty body; it runs until the listener is closed.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var found = _files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(body ?? []);
                context.Response.Close();
            }
        });
        // Replaces the whole settings file, so the update service reads its manifest address from
        // this local server.
        var settings = new JsonObject { ["UpdateManifestUrl"] = _base + "latest.json" };
        Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.SettingsPath)!);
        File.WriteAllText(AppConfig.SettingsPath, settings.ToJsonString());
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// url is relative to the server and is left out as null when none is given; sha256 is null
    /// unless one is passed.
    /// </summary>
    private void Manifest(string version, string? url = "setup.exe", string? sha256 = null) =>
        _files["/latest.json"] = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["version"] = version, ["url"] = url is null ? null : _base + url, ["notes"] = "Faster.", ["sha256"] = sha256,
        }.ToJsonString());

    [Fact]
    public async Task A_check_offers_only_a_newer_version_with_an_installer_url()
    {
        var service = new UpdateService();
        var current = service.Current;

        // Raising the minor version gives a manifest newer than the running app.
        Manifest($"{current.Major}.{current.Minor + 1}.0");
        var info = await service.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal($"{current.Major}.{current.Minor + 1}.0", info!.VersionText);
        Assert.Equal(_base + "setup.exe", info.Url);
        Assert.Equal("Faster.", info.Notes);

        Manifest(current.ToString());
        // The same version, an older one, and a newer one without an installer URL must each
        // return null.
        Assert.Null(await service.CheckAsync());
        Manifest("0.1.0");
        Assert.Null(await service.CheckAsync());
        Manifest("99.0.0", url: null);
        Assert.Null(await service.CheckAsync());

        _files.Remove("/latest.json");
        // With the manifest removed the server answers 404, and the check is expected to throw
        // HttpRequestException instead of returning null.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.CheckAsync());
    }

    [Fact]
    public async Task A_download_is_kept_only_when_it_matches_the_manifest_checksum()
    {
        var installer = Encoding.UTF8.GetBytes("installer " + Guid.NewGuid());
        _files["/setup.exe"] = installer;
        var service = new UpdateService();
        // The checksum is the lowercase hex SHA-256 of the installer bytes the server returns.
        var good = new UpdateInfo(new Version(9, 1, 0), "9.1.0", _base + "setup.exe", null, Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant());

        var path = await service.DownloadAsync(good);
        Assert.Equal(installer, File.ReadAllBytes(path));

        // A new version number gives a new file name, so the files it would leave behind can be
        // checked on their own.
        var bad = good with { VersionText = "9.1.1", Sha256 = new string('0', 64) };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAsync(bad));
        Assert.Equal("The downloaded installer failed its checksum check.", ex.Message);
        // After a failed checksum, neither the installer file named after the version nor its
        // .part file may remain in the temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "MeetingBuddyUpdate_9.1.1.exe")));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "MeetingBuddyUpdate_9.1.1.exe.part")));
        File.Delete(path);
    }
}

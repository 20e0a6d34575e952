using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using MeetingBuddy.App.Configuration;

// In-app updates from a JSON release manifest that lists the newest version, its installer URL,
// release notes and an optional SHA-256. Checking and downloading are cross-platform. On Windows the
// downloaded setup is run with /SILENT. On macOS the downloaded DMG is handed to a quit-then-update
// script that replaces the running app bundle.
namespace MeetingBuddy.App.Update;

/// <summary>Checks the update manifest, downloads the installer and launches it.</summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>Installed version, as a comparable <see cref="Version"/>.</summary>
    public Version Current { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>Installed version as "major.minor.build" for display.</summary>
    public string CurrentText => Format(Current);

    /// <summary>
    /// Checks the manifest. Returns the newer release if one is published. Returns null when this build
    /// is already current or the manifest lacks a valid version or URL. Throws on network/parse errors
    /// so the UI can report them.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        var manifestUrl = AppConfig.UpdateManifestUrl;
        if (string.IsNullOrWhiteSpace(manifestUrl))
            throw new InvalidOperationException("No update source is configured (UpdateManifestUrl).");

        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
        request.Headers.UserAgent.ParseAdd("MeetingBuddy-Updater");
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var versionText = Str(root, "version");
        var url = Str(root, "url");
        var notes = Str(root, "notes");
        var sha256 = Str(root, "sha256");
        if (!Version.TryParse(versionText, out var remote) || string.IsNullOrWhiteSpace(url))
            return null;
        if (remote <= Current)
            return null;

        return new UpdateInfo(
            remote,
            Format(remote),
            url,
            notes,
            sha256);
    }

    /// <summary>
    /// Downloads the installer to a temp file (a DMG on macOS, an EXE elsewhere). When the manifest
    /// gives a checksum, the download is verified against it. The partial file is deleted on a mismatch.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, CancellationToken ct = default)
    {
        var ext = OperatingSystem.IsMacOS() ? "dmg" : "exe";
        var dest = Path.Combine(Path.GetTempPath(), $"MeetingBuddyUpdate_{info.VersionText}.{ext}");
        var tmp = dest + ".part";

        await using (var src = await Http.GetStreamAsync(info.Url, ct).ConfigureAwait(false))
        await using (var fs = File.Create(tmp))
        {
            await src.CopyToAsync(fs, ct).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(info.Sha256))
        {
            string hash;
            // Closed before a mismatch deletes the file, since an open file can't be deleted on Windows.
            await using (var fs = File.OpenRead(tmp))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
            if (!hash.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tmp); } catch { /* best effort */ }
                throw new InvalidOperationException("The downloaded installer failed its checksum check.");
            }
        }

        File.Move(tmp, dest, overwrite: true);
        return dest;
    }

    /// <summary>
    /// Launches the platform update. Windows runs the downloaded setup with /SILENT. macOS hands the
    /// downloaded DMG to a quit-then-update script (see <see cref="LaunchMacUpdate"/>).
    /// </summary>
    public void LaunchInstaller(string setupPath)
    {
        if (OperatingSystem.IsMacOS())
        {
            LaunchMacUpdate(setupPath);
            return;
        }

        Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true, Arguments = "/SILENT" });
    }

    // macOS: replace the running .app bundle with the one in the downloaded DMG via a detached helper,
    // then relaunch. An update cannot be installed over a running app, so the helper first waits for
    // this process to exit. It then replaces the bundle, relaunches and deletes the downloaded DMG.
    // Throws when the running copy isn't inside a .app bundle.
    private static void LaunchMacUpdate(string dmgPath)
    {
        var current = CurrentAppBundlePath()
            ?? throw new InvalidOperationException("Could not locate the installed MeetingBuddy.app to update.");
        var script = WriteMacUpdateScript();
        // Paths are passed as argv, never interpolated into the script.
        Process.Start(new ProcessStartInfo("/bin/bash")
        {
            UseShellExecute = false,
            ArgumentList = { script, dmgPath, current, Environment.ProcessId.ToString() }
        });
    }

    // <...>.app/Contents/MacOS/<exe> -> <...>.app, or null when not in a .app bundle.
    private static string? CurrentAppBundlePath()
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath)) return null;
        var macOsDir = Path.GetDirectoryName(exePath);
        var contentsDir = macOsDir is null ? null : Path.GetDirectoryName(macOsDir);
        var bundleDir = contentsDir is null ? null : Path.GetDirectoryName(contentsDir);
        return bundleDir is not null && bundleDir.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? bundleDir : null;
    }

    // Waits for the app to exit, then replaces the bundle from the DMG's /Volumes mount. It copies with
    // cp -R into a .new staging dir, then swaps it in. xattr -dr clears the quarantine copied from the DMG.
    // It then detaches and relaunches. If the copy fails, it opens the DMG for a manual install and leaves
    // the existing bundle alone. The DMG is removed at the end. Args: dmgPath appPath pid.
    private static string WriteMacUpdateScript()
    {
        var path = Path.Combine(Path.GetTempPath(), "meetingbuddy-update.sh");
        const string script = """
            #!/bin/bash
            DMG="$1"; APP="$2"; PID="$3"
            for i in $(seq 1 60); do kill -0 "$PID" 2>/dev/null || break; sleep 0.5; done
            MOUNT=$(hdiutil attach -nobrowse -noautoopen "$DMG" 2>/dev/null | grep -oE '/Volumes/[^[:space:]]+' | tail -1)
            SRC="$MOUNT/MeetingBuddy.app"; STAGE="${APP}.new"
            rm -rf "$STAGE"
            if [ -d "$SRC" ] && cp -R "$SRC" "$STAGE"; then
              rm -rf "$APP" && mv "$STAGE" "$APP"
              xattr -dr com.apple.quarantine "$APP" 2>/dev/null
              [ -n "$MOUNT" ] && hdiutil detach "$MOUNT" -quiet 2>/dev/null
              open "$APP"
            else
              rm -rf "$STAGE"
              [ -n "$MOUNT" ] && hdiutil detach "$MOUNT" -quiet 2>/dev/null
              open "$DMG"
            fi
            rm -f "$DMG"

            """;
        File.WriteAllText(path, script);
        return path;
    }
   
    private static string Format(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

using System;

namespace MeetingBuddy.App.Update;

/// <summary>
/// The result of an update check that found a newer version.
/// </summary>
public sealed record UpdateInfo(
    Version Version,
    string VersionText,
    string Url,
    string? Notes,
    string? Sha256);

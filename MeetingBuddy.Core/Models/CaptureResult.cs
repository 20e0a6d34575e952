/*
 * Outcome of a finished capture: optional MP3 path, duration and timestamps.
 */
namespace MeetingBuddy.Core.Models;

public sealed record CaptureResult(string? Mp3Path, TimeSpan Duration, DateTimeOffset StartedAt, DateTimeOffset EndedAt);

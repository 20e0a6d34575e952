/*
 * Describes an audio device; its text form marks the default one.
 */
namespace MeetingBuddy.Core.Models;

public sealed record AudioDeviceInfo(string Id, string Name, bool IsDefault)
{
    public override string ToString() => IsDefault ? $"{Name} (default)" : Name;
}

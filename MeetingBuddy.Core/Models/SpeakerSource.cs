namespace MeetingBuddy.Core.Models;

/// <summary>
/// Which stream a transcript segment came from.
/// </summary>
public enum SpeakerSource { Me = 0, Them = 1 }

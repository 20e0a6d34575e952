namespace MeetingBuddy.Core.Models;

// Live audio level for the recording meters.
public readonly record struct AudioLevel(SpeakerSource Source, float Level);

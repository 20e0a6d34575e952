/*
 * Lifecycle stages of a recorder: idle, initializing, recording, stopping.
 */
namespace MeetingBuddy.Core.Recording;

public enum RecorderState
{
    Idle,
    Initializing,
    Recording,
    Stopping,
}

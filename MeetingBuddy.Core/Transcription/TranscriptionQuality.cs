/*
 * Two transcription quality levels, Good and Best.
 */
namespace MeetingBuddy.Core.Transcription;

public enum TranscriptionQuality { Good, Best }

namespace MeetingBuddy.Core.Recording;

/// <summary>
/// Names the files saved for one meeting. Everything derives from the moment the meeting began,
/// so the transcript and the overview generated afterwards always share a timestamp.
/// </summary>
/// <remarks>
/// Old meetings used fixed names (recording.mp3, transcript.txt, summary.txt). Those are recognised
/// here for backwards compatibility and never overwritten.
/// </remarks>
public static class ArtifactNaming
{
    public const string MetaFile = "meeting.json";

    public const string AudioSuffix = "_audio.mp3";
    public const string TranscriptDocxSuffix = "_transcript.docx";
    public const string TranscriptTxtSuffix = "_transcript.txt";
    public const string OverviewDocxSuffix = "_overview.docx";

    // Pre-existing, un-stamped names.
    public const string LegacyAudio = "recording.mp3";
    /// <summary>
    /// These names hold no timestamp, so each meeting folder can contain at most one file of each.
    /// </summary>
    public const string LegacyTranscript = "transcript.txt";
    public const string LegacySummary = "summary.txt";

    /// <summary>
    /// Underscores instead of colons keep the name valid on Windows, and the fixed-width fields
    /// sort by time; 9:05:07 on 3 Feb 2025 gives 2025_02_03_09_05_07. The offset's own clock time
    /// is used, with no conversion to UTC.
    /// </summary>
    public static string Stamp(DateTimeOffset at) => at.ToString("yyyy_MM_dd_HH_mm_ss");

    /// <summary>
    /// Every file name is the stamp plus a fixed suffix, so one stamp ties all of a meeting's files
    /// together.
    /// </summary>
    public static string Audio(string stamp) => stamp + AudioSuffix;
    public static string TranscriptDocx(string stamp) => stamp + TranscriptDocxSuffix;
    public static string TranscriptTxt(string stamp) => stamp + TranscriptTxtSuffix;
    public static string Overview(string stamp) => stamp + OverviewDocxSuffix;
}

/// <summary>Progress reported while a meeting is being cleaned up after it ends.</summary>
/// <param name="Fraction">0–1 overall, including transcription of that meeting's audio.</param>
/// <param name="Status">Human-readable description of the current step.</param>
public readonly record struct CleanupProgress(double Fraction, string Status);

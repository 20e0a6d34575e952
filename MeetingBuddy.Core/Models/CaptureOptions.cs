/*
 * Settings for one recording: the microphone and loopback output device to capture, where and
 * whether to save an MP3, the speaker labels and the transcription quality.
 */
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.Core.Models;

public sealed record CaptureOptions
{
    public string? InputDeviceId { get; init; }           // null = system default mic
    public string? OutputDeviceId { get; init; }          // null = system default output (loopback)
    public required string OutputFolder { get; init; }
    public string? Title { get; init; }
    public bool RecordMp3 { get; init; } = true;
    public string? Mp3FileName { get; init; }
    /// <summary>
    /// These label defaults match those on MeetingSession.
    /// </summary>
    public string MeLabel { get; init; } = "Me";
    public string ThemLabel { get; init; } = "Them";
    public TranscriptionQuality Quality { get; init; } = TranscriptionQuality.Best;
}

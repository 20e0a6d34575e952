/*
 * Pairs each transcription quality with its display label for a picker list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingBuddy.Core.Recording;
using MeetingBuddy.Core.Transcription;
using System.Collections.Generic;

namespace MeetingBuddy.App.ViewModels;

public sealed record QualityOption(TranscriptionQuality Value, string Label)
{
    public static IReadOnlyList<QualityOption> All { get; } = new[]
    {
        new QualityOption(TranscriptionQuality.Good, "Good (fast, built in)"),
        new QualityOption(TranscriptionQuality.Best, "Best (most accurate, one-time download)"),
    };

    /// <summary>
    /// Returning Label makes a control that shows the item as plain text display the label.
    /// </summary>
    public override string ToString() => Label;
}

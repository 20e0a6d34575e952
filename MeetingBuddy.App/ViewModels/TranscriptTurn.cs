/*
 * Holds one speaker turn for display, with fixed identity and styling values and a paragraph
 * collection the view observes as it grows.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.App.ViewModels;

/// <summary>
/// One speaker turn in the transcript, holding its <see cref="Paragraphs"/>.
/// </summary>
public sealed class TranscriptTurn
{
    public string Key { get; }
    public string Speaker { get; }
    public string Initial { get; }
    public string TimeText { get; }
    public IBrush Accent { get; }

    public ObservableCollection<TranscriptParagraph> Paragraphs { get; } = new();

    public TranscriptTurn(string key, string speaker, IBrush accent, string timeText)
    {
        Key = key;
        Speaker = speaker;
        Accent = accent;
        TimeText = timeText;

        // The initial is the first character of the trimmed name, upper-cased, so "  alice" gives
        // "A"; a null or blank name gives "?".
        var name = speaker?.Trim();
        Initial = string.IsNullOrEmpty(name) ? "?" : char.ToUpperInvariant(name[0]).ToString();
    }
}

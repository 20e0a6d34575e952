using CommunityToolkit.Mvvm.ComponentModel;

namespace MeetingBuddy.App.ViewModels;

/// <summary>
/// One paragraph inside a turn. Observable so the view keeps tracking the
/// same instance while its text grows and until it becomes final.
/// </summary>
public partial class TranscriptParagraph : ObservableObject
{
    /// <summary>
    /// Both values are set on the fields, so constructing a paragraph raises no change notices.
    /// </summary>
    public TranscriptParagraph(string text, bool isFinal)
    {
        _text = text;
        _isFinal = isFinal;
    }

    [ObservableProperty] private string _text;
    [ObservableProperty] private bool _isFinal;
}

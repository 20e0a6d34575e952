namespace MeetingBuddy.Core.Transcription;

/// <summary>
/// Drops non-speech annotations Whisper emits for laughter, music and noise
/// (e.g. "[Laughter]", "(Laughs)", "*music*", "♪") — we only want spoken dialogue.
/// </summary>
internal static class TranscriptNoise
{
    public static bool IsNoise(string text)
    {
        // A blank text counts as noise, so callers can drop it without a separate check.
        text = text.Trim();
        if (text.Length == 0) return true;
        if (text is "♪" or "♪♪" or "♫") return true;
        return IsWrapped(text, '[', ']') || IsWrapped(text, '(', ')') || IsWrapped(text, '*', '*');
    }

    private static bool IsWrapped(string t, char open, char close)
    {
        // A second bracket inside means several annotations or spoken words between them, e.g.
        // "[a] and [b]", so the text stays.
        if (t.Length < 2 || t[0] != open || t[^1] != close) return false;
        for (var i = 1; i < t.Length - 1; i++)
            if (t[i] == open || t[i] == close) return false;
        return true;
    }
}

/*
 * Builds a Word document from a session's header fields and its segments sorted by start time. It
 * writes to a temporary file first, then moves that file over the target path. The header carries
 * the same fields as TranscriptFormatter.Header with includeEnd true. Segment lines use
 * TranscriptFormatter.Label, so speaker names match the text transcript.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeetingBuddy.Core.Models;

namespace MeetingBuddy.Core.Output;

// Writes the transcript as a Word document (.docx).
public static class DocxTranscriptWriter
{
    public static void Write(string docxPath, MeetingSession session)
    {
        // The target is only replaced by the move at the end, after the package has been fully
        // saved and closed.
        var tmp = docxPath + ".tmp";
        using (var doc = WordprocessingDocument.Create(tmp, WordprocessingDocumentType.Document))
        {
            var part = doc.AddMainDocumentPart();
            part.Document = new Document();
            var body = part.Document.AppendChild(new Body());

            // Preserve keeps leading and trailing spaces in the run text.
            Paragraph Heading(string text) => new(new Run(new RunProperties(new Bold()),
                new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            Paragraph Line(string text) => new(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

            body.AppendChild(Heading("Meeting Transcript"));
            if (!string.IsNullOrWhiteSpace(session.Title)) body.AppendChild(Line($"Title: {session.Title}"));
            body.AppendChild(Line($"Started: {session.StartedAt:yyyy-MM-dd HH:mm:ss}"));
            // Ended and Duration appear only once EndedAt is set.
            if (session.EndedAt is { } end)
            {
                body.AppendChild(Line($"Ended: {end:yyyy-MM-dd HH:mm:ss}"));
                body.AppendChild(Line($"Duration: {session.Duration:hh\\:mm\\:ss}"));
            }
            body.AppendChild(Line(string.Empty));

            foreach (var seg in session.Segments.OrderBy(s => s.Start))
                body.AppendChild(Line($"[{seg.Start:hh\\:mm\\:ss}] {TranscriptFormatter.Label(seg, session.MeLabel, session.ThemLabel)}: {seg.Text}"));

            part.Document.Save();
        }
        // The move comes after the using block, so the package is closed before it moves, and
        // overwrite replaces any existing file.
        File.Move(tmp, docxPath, overwrite: true);
    }
}

/*
 * Contract that turns a transcript string into a summary, asynchronously.
 */
namespace MeetingBuddy.Core.Abstractions;

public interface ISummaryService
{
    Task<string> SummarizeAsync(string transcript, CancellationToken ct = default);
}

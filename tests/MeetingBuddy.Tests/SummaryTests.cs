/*
 * Tests ClaudeSummaryService against fake HTTP endpoints. The first test points the app's settings
 * at a local HttpListener, answers the service's request by hand, then checks both the returned
 * text and the request it received. SummaryRulesTests instead inject an HttpMessageHandler that
 * returns a fixed status and body. This lets them check how refusals, replies without text, error
 * replies, a blank key and an empty transcript are reported.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.Core.Summarization;

namespace MeetingBuddy.Tests;

/// <summary>Tests that write the app's settings.json share this collection.</summary>
[CollectionDefinition("Settings", DisableParallelization = true)]
public class SettingsCollection;

/// <summary>
/// Runs one at a time with other tests in this collection, because it rewrites settings.json.
/// </summary>
[Collection("Settings")]
public class SummaryTests
{
    private const string Transcript = "[00:00:01] Me: Can we ship on Friday?\n[00:00:04] Them: Yes, I will send the plan.\n";

    [Fact]
    public async Task The_summary_job_posts_the_transcript_to_the_configured_endpoint_and_returns_its_text()
    {
        using var listener = new HttpListener();
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The key is saved first. The settings file is then parsed, only ClaudeApiUrl and
        // SummaryModel are changed, and the whole object is written back, so its other values are
        // kept.
        AppConfig.SaveApiKey("test-key");
        var settings = JsonNode.Parse(File.ReadAllText(AppConfig.SettingsPath))!.AsObject();
        settings["ClaudeApiUrl"] = $"http://127.0.0.1:{port}/v1/messages";
        settings["SummaryModel"] = "claude-test";
        File.WriteAllText(AppConfig.SettingsPath, settings.ToJsonString());

        // Created as the app creates it.
        var service = new ClaudeSummaryService(AppConfig.ResolveApiKey, AppConfig.SummaryModel, endpoint: AppConfig.ClaudeApiUrl);
        // Not awaited yet: the listener must receive and answer the request first, so awaiting
        // here would wait forever.
        var answer = service.SummarizeAsync(Transcript);
        // Bounds the wait to 10 seconds in case the service never sends a request.
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var request = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!;
        var reply = Encoding.UTF8.GetBytes("""{"content":[{"type":"text","text":"## Overview\n"},{"type":"tool_use"},{"type":"text","text":"Ship Friday. "}],"stop_reason":"end_turn"}""");
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(reply);
        // Closing sends the response; only then can the pending summary complete.
        context.Response.Close();

        Assert.Equal("## Overview\nShip Friday.", await answer);
        Assert.Equal("POST", context.Request.HttpMethod);
        Assert.Equal("/v1/messages", context.Request.Url!.AbsolutePath);
        Assert.Equal(AppConfig.ResolveApiKey(), context.Request.Headers["x-api-key"]);
        Assert.Equal("2023-06-01", context.Request.Headers["anthropic-version"]);
        Assert.Equal("claude-test", (string?)request["model"]);
        Assert.Equal(Transcript, (string?)request["messages"]![0]!["content"]);
        Assert.Equal("user", (string?)request["messages"]![0]!["role"]);
        // The system prompt carries the summary instructions, including an Action Items heading,
        // but never the transcript, which is sent only as the single user message.
        Assert.DoesNotContain("Friday", (string?)request["system"]);
        Assert.Contains("## Action Items", (string?)request["system"]);
    }
}

/// <summary>
/// Uses no settings file: the key and HttpClient are passed straight to the service.
/// </summary>
public class SummaryRulesTests
{
    /// <summary>
    /// Answers every request with the same status and body and counts them, without touching the
    /// network.
    /// </summary>
    private sealed class Handler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    private static Task<string> Summarize(string body, HttpStatusCode status = HttpStatusCode.OK, string? key = "k") =>
        new ClaudeSummaryService(key, httpClient: new HttpClient(new Handler(status, body))).SummarizeAsync("[00:00:01] Me: hi");

    /// <summary>
    /// A refusal stop_reason wins even when a text block exists. Content with only non-text blocks,
    /// whitespace-only text or no content array gives the no-summary message.
    /// </summary>
    [Theory]
    [InlineData("""{"stop_reason":"refusal","content":[{"type":"text","text":"no"}]}""", "(The model declined to summarize this transcript.)")]
    [InlineData("""{"content":[{"type":"thinking","thinking":"hm"}]}""", "(No summary returned.)")]
    [InlineData("""{"content":[{"type":"text","text":"  \n "}]}""", "(No summary returned.)")]
    [InlineData("""{"stop_reason":"end_turn"}""", "(No summary returned.)")]
    public async Task Answers_without_summary_text_say_so(string body, string expected) =>
        Assert.Equal(expected, await Summarize(body));

    /// <summary>
    /// With status 529, a JSON error body yields its error.message, and any other body is quoted
    /// whole.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"error","error":{"type":"overloaded_error","message":"Overloaded"}}""", "Claude API returned 529: Overloaded")]
    [InlineData("<html>Bad gateway</html>", "Claude API returned 529: <html>Bad gateway</html>")]
    public async Task An_error_reports_the_apis_own_message_or_else_its_body(string body, string expected)
    {
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Summarize(body, (HttpStatusCode)529));
        Assert.Equal(expected, ex.Message);
    }

    [Fact]
    public async Task No_key_fails_and_an_empty_transcript_is_answered_without_a_request()
    {
        // One handler serves both services below, so its count covers both calls.
        var handler = new Handler(HttpStatusCode.OK, "{}");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ClaudeSummaryService(" ", httpClient: new HttpClient(handler)).SummarizeAsync("[00:00:01] Me: hi"));
        Assert.StartsWith("No Claude API key configured.", ex.Message);

        // A whitespace-only key counts as missing, and a whitespace-only transcript is answered
        // locally; the zero count shows neither call reached the handler.
        var empty = await new ClaudeSummaryService("k", httpClient: new HttpClient(handler)).SummarizeAsync("  \n");
        Assert.Equal("(No transcript content to summarize.)", empty);
        Assert.Equal(0, handler.Requests);
    }
}

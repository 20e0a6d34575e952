/*
 * Sends a meeting transcript to the Claude Messages API and returns the reply's text as the
 * overview. SummarizeAsync checks the key, builds a JSON body with a fixed system prompt and the
 * transcript as the only user message, and posts it with the key and version headers. A successful
 * body goes to ExtractText; a failed one goes to ExtractError for the exception message. The key
 * provider is called again on every request and every HasApiKey read. Empty input, refusals and
 * empty replies come back as placeholder strings instead of exceptions.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeetingBuddy.Core.Abstractions;

namespace MeetingBuddy.Core.Summarization;

/// <summary>
/// Produces meeting overviews via the Claude Messages API. The transcript is untrusted content and
/// is passed as a user message, never as system instructions.
/// </summary>
public sealed class ClaudeSummaryService : ISummaryService
{
    public const string Endpoint = "https://api.anthropic.com/v1/messages";
    private const string AnthropicVersion = "2023-06-01";

    private const string SystemPrompt =
        "You are a meeting-notes assistant. You are given a raw meeting transcript with " +
        "\"Me\" and \"Them\" speaker labels and timestamps. Produce a concise, well-structured summary " +
        "in Markdown, omitting any section that has no content:\n" +
        "## Overview\n" +
        "Two or three sentences capturing the purpose and outcome.\n" +
        "## Key Points\n" +
        "The main topics, decisions, and facts.\n" +
        "## Action Items\n" +
        "Concrete next steps, naming the owner when identifiable.\n" +
        "## Open Questions\n" +
        "Anything raised but left unresolved.\n" +
        "\n" +
        "Write in clear, plain business English. Do not use em-dashes; use commas, colons, or periods instead.";

    private readonly Func<string?> _apiKeyProvider;
    private readonly string _model;
    private readonly int _maxTokens;
    private readonly HttpClient _http;
    private readonly string _endpoint;

    /// <param name="apiKeyProvider">Resolves the key per request, so a key saved in Settings takes effect without an restart.</param>
    /// <param name="endpoint">The Messages API address; null keeps the public endpoint.</param>
    public ClaudeSummaryService(
        Func<string?> apiKeyProvider,
        string model = "claude-opus-4-8",
        int maxTokens = 4096,
        HttpClient? httpClient = null,
        string? endpoint = null)
    {
        _endpoint = endpoint ?? Endpoint;
        // A null provider becomes one that always yields null, so HasApiKey reads false and
        // SummarizeAsync throws its missing-key error instead of a NullReferenceException.
        _apiKeyProvider = apiKeyProvider ?? (() => null);
        _model = model;
        _maxTokens = maxTokens;
        // The two-minute timeout applies only to a client built here; a supplied HttpClient keeps
        // its own settings.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }

    /// <summary>Convenience constructor for a fixed key.</summary>
    public ClaudeSummaryService(
        string? apiKey,
        string model = "claude-opus-4-8",
        int maxTokens = 4096,
        HttpClient? httpClient = null)
        : this(() => apiKey, model, maxTokens, httpClient)
    {
    }

    public bool HasApiKey => !string.IsNullOrWhiteSpace(_apiKeyProvider());

    public async Task<string> SummarizeAsync(string transcript, CancellationToken ct = default)
    {
        var apiKey = _apiKeyProvider();

        // The key is checked before the transcript, so a blank transcript with no key still throws
        // rather than returning the placeholder.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException(
                "No Claude API key configured. Add your key in Settings, set the " +
                "ANTHROPIC_API_KEY environment variable, or add an \"ApiKey\" entry to settings.json.");
        }

        if (string.IsNullOrWhiteSpace(transcript))
            return "(No transcript content to summarize.)";

        // Property names serialize exactly as written, so they must keep the snake_case field
        // names the API reads, such as max_tokens.
        var request = new
        {
            model = _model,
            max_tokens = _maxTokens,
            system = SystemPrompt,
            messages = new[]
            {
                new { role = "user", content = transcript },
            },
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json"),
        };

        message.Headers.Add("x-api-key", apiKey);
        message.Headers.Add("anthropic-version", AnthropicVersion);

        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        // The body is read before the status check so a failure can report the API's own message,
        // for example "Claude API returned 401: " followed by the error text.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Claude API returned {(int)response.StatusCode}: {ExtractError(body)}");

        return ExtractText(body);
    }

    private static string ExtractText(string json)
    {
        // A parse failure here is not caught, so a success response whose body isn't JSON surfaces
        // as a JsonException from SummarizeAsync.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // A refusal is checked before content, so it yields the refusal placeholder even if text
        // blocks are present.
        if (root.TryGetProperty("stop_reason", out var stop) && stop.GetString() == "refusal")
            return "(The model declined to summarize this transcript.)";

        if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return "(No summary returned.)";

        var sb = new StringBuilder();
        // Text blocks are joined in order with no separator, and blocks of any other type are
        // skipped.
        foreach (var block in content.EnumerateArray())
        {
            if (block.TryGetProperty("type", out var type) && type.GetString() == "text" &&
                block.TryGetProperty("text", out var text))
            {
                sb.Append(text.GetString());
            }
        }

        var result = sb.ToString().Trim();
        // Text that is only whitespace trims to nothing and is reported the same as no content at
        // all.
        return result.Length == 0 ? "(No summary returned.)" : result;
    }

    private static string ExtractError(string json)
    {
        // The catch also covers a JSON root that isn't an object and a message that isn't a
        // string, since both throw; every such case falls back to the raw body.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("message", out var msg))
            {
                return msg.GetString() ?? json;
            }
        }
        catch
        {
            // Not JSON — fall through and return the raw body.
        }

        return json;
    }
}

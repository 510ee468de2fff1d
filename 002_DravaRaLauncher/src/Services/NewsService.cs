/*
 * Downloads the news JSON from a given URI and maps each article to a NewsArticle, replacing
 * missing fields with empty strings or an empty body list. Network, cancellation and JSON errors
 * return an empty list instead of throwing, as does an absent or null articles array.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using DravaRa.Launcher.Models;

namespace DravaRa.Launcher.Services;

/// <summary>
/// Fetches the launcher news from the website. A failure returns an empty
/// list so the UI can fall back to its bundled news.
/// </summary>
public sealed class NewsService
{
    /// <summary>
    /// Web defaults make property matching case-insensitive, and the JsonPropertyName attributes
    /// pin the lowercase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public NewsService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<NewsArticle>> GetNewsAsync(Uri newsUri, CancellationToken ct = default)
    {
        try
        {
            var envelope = await _httpClient.GetFromJsonAsync<Envelope>(newsUri, JsonOptions, ct);
            return envelope?.Articles?
                .Select(a => new NewsArticle(a.Category ?? string.Empty, a.Date ?? string.Empty,
                    a.Title ?? string.Empty, a.Excerpt ?? string.Empty, a.Body ?? new List<string>()))
                .ToList() ?? new List<NewsArticle>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException also covers an HttpClient timeout, so a slow server, like
            // cancellation through ct, results in no news.
            return Array.Empty<NewsArticle>();
        }
    }

    private sealed record Envelope(
        [property: JsonPropertyName("articles")] List<Article>? Articles);

    private sealed record Article(
        [property: JsonPropertyName("category")] string? Category,
        [property: JsonPropertyName("date")] string? Date,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("excerpt")] string? Excerpt,
        [property: JsonPropertyName("body")] List<string>? Body);
}

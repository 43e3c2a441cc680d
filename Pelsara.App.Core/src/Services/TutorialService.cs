/*
 * Downloads a tutorials page over HTTP and extracts tutorial entries from its embedded JSON-LD
 * script blocks. When the download fails, times out, or yields no entries, the result is null.
 * GetTutorialsAsync fetches the page with a 5-second timeout and passes the HTML to
 * ParseTutorialsFromHtml. That method walks every JSON-LD block looking for ItemList objects whose
 * elements hold LearningResource items. Duration and lesson count are derived from the difficulty
 * level, not read from the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Pelsara.App.Models;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.Services;

public partial class TutorialService : ITutorialService
{
    private const string TutorialsUrl = "https://www.product-site.example/resources/tutorials";
    protected readonly ILogger<TutorialService> Logger;

    public TutorialService(ILogger<TutorialService> logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// Returns null, not an empty list, on any failure.
    /// </summary>
    public virtual async Task<List<Tutorial>?> GetTutorialsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(5);
            var htmlContent = await httpClient.GetStringAsync(TutorialsUrl, cancellationToken);
            return ParseTutorialsFromHtml(htmlContent);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Logger.LogWarning("Tutorial fetch timed out");
            return null;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to fetch tutorials from product-site.example");
            return null;
        }
    }

    protected List<Tutorial>? ParseTutorialsFromHtml(string htmlContent)
    {
        try
        {
            var jsonLdMatch = GetJsonLdRegex().Match(htmlContent);
            var tutorials = new List<Tutorial>();

            // A block that fails to parse is logged and skipped; the loop continues with the next
            // match.
            for (; jsonLdMatch.Success; jsonLdMatch = jsonLdMatch.NextMatch())
            {
                try
                {
                    var jsonText = jsonLdMatch.Groups[1].Value;
                    var jsonDoc = JsonNode.Parse(jsonText);

                    if (jsonDoc == null) continue;

                    // A top-level array is cast element by element, so a non-object entry throws
                    // and abandons the whole block; a top-level primitive becomes a null item and
                    // is skipped below.
                    var items = jsonDoc is JsonArray array
                        ? array.Cast<JsonObject?>().Where(o => o != null).ToList()
                        : [jsonDoc as JsonObject];

                    foreach (var item in items)
                    {
                        if (item == null) continue;

                        // GetValue<string> throws if @type is not a string value, which abandons
                        // the block.
                        if (item["@type"]?.GetValue<string>() != "ItemList")
                            continue;

                        if (item["itemListElement"] is not JsonArray itemListElement)
                            continue;

                        foreach (var element in itemListElement)
                        {
                            var listItem = element?["item"];
                            if (listItem?["@type"]?.GetValue<string>() != "LearningResource")
                                continue;

                            // Missing fields become empty strings, and a missing level becomes
                            // Beginner.
                            var tutorial = new Tutorial
                            {
                                Name = listItem["name"]?.GetValue<string>() ?? "",
                                Description = listItem["description"]?.GetValue<string>() ?? "",
                                Url = listItem["url"]?.GetValue<string>() ?? "",
                                Difficulty = listItem["educationalLevel"]?.GetValue<string>() ?? "Beginner"
                            };

                            // Example: Advanced gives 45 minutes and, below, 6 lessons; an
                            // unlisted level gives 35 minutes and 4 lessons.
                            tutorial.DurationMinutes = tutorial.Difficulty switch
                            {
                                "Beginner" => 30,
                                "Intermediate" => 40,
                                "Advanced" => 45,
                                "Expert" => 50,
                                _ => 35
                            };
                            tutorial.LessonCount = tutorial.Difficulty switch
                            {
                                "Beginner" => 4,
                                "Intermediate" => 5,
                                "Advanced" => 6,
                                "Expert" => 5,
                                _ => 4
                            };

                            // The teaches field is accepted either as an array or as one
                            // comma-separated string; any other node type leaves the objectives
                            // unset.
                            if (listItem["teaches"] is { } teachesNode)
                            {
                            switch (teachesNode)
                            {
                                case JsonArray teachesArray:
                                    // Entries are trimmed and empty ones dropped; a non-string
                                    // entry throws and abandons the block.
                                    tutorial.LearningObjectives = teachesArray
                                        .Select(x => x?.GetValue<string>()?.Trim())
                                        .Where(x => !string.IsNullOrEmpty(x))
                                        .Cast<string>()
                                        .ToList();
                                    break;
                                case JsonValue teachesValue:
                                {
                                    var teachesStr = teachesValue.GetValue<string>();
                                    if (!string.IsNullOrEmpty(teachesStr))
                                    {
                                        // Example: "a, b,,c" yields a, b and c.
                                        tutorial.LearningObjectives = teachesStr
                                            .Split(',')
                                            .Select(s => s.Trim())
                                            .Where(s => !string.IsNullOrEmpty(s))
                                            .ToList();
                                    }
                                    break;
                                }
                            }
                            }

                            tutorials.Add(tutorial);
                        }
                        }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to parse JSON-LD content");
                }
            }

            // Finding nothing is reported as null, the same as a failed fetch.
            if (tutorials.Count == 0)
            {
                Logger.LogWarning("No tutorials found in product-site.example response");
                return null;
            }

            Logger.LogDebug("Parsed {Count} tutorials from HTML", tutorials.Count);
            return tutorials;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to parse tutorials from HTML");
            return null;
        }
    }

    /// <summary>
    /// Singleline lets the body span newlines, and the lazy group stops at the first closing script
    /// tag; group 1 is the JSON text. The type attribute must be double-quoted and preceded by at
    /// least one character.
    /// </summary>
    [GeneratedRegex(@"<script[^>]+type=""application/ld\+json""[^>]*>(.*?)</script>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex GetJsonLdRegex();
}

/*
 * Turns an Azure RequestFailedException into a readable message for 400 responses.
 * TryGetBadRequestMessage reads the raw body as a string, ignoring read errors, and passes the
 * status and body to ParseBadRequestMessage. That method returns null for any status other than
 * 400. Otherwise it tries an "errors" object, then the detail, message and title fields, and
 * finally a fixed generic sentence.
 */
using System.Text.Json;
using Azure;

namespace Pelsara.App.Extensions;

public static class RequestFailedExceptionExtensions
{
    public static string? TryGetBadRequestMessage(this RequestFailedException rfe)
    {
        // Use string instead of Stream to avoid stream lifetime issues
        string? content = null;

        try
        {
            // Get the content as string - GetRawResponse can throw if disposed
            content = rfe.GetRawResponse()?.Content.ToString();
        }
        catch
        {
            // Ignore errors reading the response content
        }

        // Parse the content
        return ParseBadRequestMessage(rfe.Status, content);
    }

    public static string? ParseBadRequestMessage(int status, string? content)
    {
        // Returning null rather than the generic text tells callers that this is not a bad-request
        // error at all.
        if (status != 400)
            return null;

        try
        {
            if (!string.IsNullOrWhiteSpace(content))
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                if (root.ValueKind == JsonValueKind.Object)
                {
                    // RFC 7807: errors = { "fieldName": ["msg"] OR "msg" }
                    if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
                    {
                        // For example {"errors":{"Name":["Required"],"Age":"Too low"}} yields
                        // "Required Too low"; non-string and blank entries are dropped.
                        var messages = errors
                            .EnumerateObject()
                            .SelectMany(p => p.Value.ValueKind == JsonValueKind.Array
                                ? p.Value.EnumerateArray()
                                : new[] { p.Value }.AsEnumerable())
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString())
                            .Where(m => !string.IsNullOrWhiteSpace(m))
                            .ToArray();

                        // If errors produced no usable text, parsing falls through to the
                        // single-field keys below.
                        if (messages.Length > 0)
                            return string.Join(" ", messages!);
                    }

                    // Fallbacks for other common shapes
                    foreach (var key in new[] { "detail", "message", "title" })
                    {
                        // The first key in the order detail, message, title with a non-blank
                        // string wins.
                        if (root.TryGetProperty(key, out var v)
                            && v.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(v.GetString()))
                            return v.GetString();
                    }
                }
            }
        }
        catch (Exception)
        {
            // Ignore any exception whilst parsing the error body
        }

        // Reached for a 400 with an empty body, invalid JSON, a non-object root, or no usable
        // fields.
        return
            "The request was rejected (400 Bad Request). Please review your configuration and try again.";
    }
}

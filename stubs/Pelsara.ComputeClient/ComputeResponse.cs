// Stand-in for the Pelsara.ComputeClient package, written for this repo: the raw responses and
// errors of the in-memory compute server.
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Azure;
using Azure.Core;

namespace Pelsara.ComputeClient;

internal sealed class ComputeResponse(int status, string? content = null) : Response
{
    public override int Status => status;
    public override string ReasonPhrase => status switch { 200 => "OK", 400 => "Bad Request", 404 => "Not Found", _ => "" };
    public override Stream? ContentStream { get; set; } = new MemoryStream(Encoding.UTF8.GetBytes(content ?? ""));
    /// <summary>
    /// A new id for each response; responses from Azure.Core's own transports carry the client
    /// request id of the request that produced them instead.
    /// </summary>
    public override string ClientRequestId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Releases nothing, unlike Azure.Core's HTTP responses, which dispose their content stream
    /// here.
    /// </summary>
    public override void Dispose() { }
    protected override bool ContainsHeader(string name) => TryGetHeader(name, out _);
    protected override IEnumerable<HttpHeader> EnumerateHeaders() => [new("Content-Type", "application/json"), new("api-supported-versions", Supported)];
    protected override bool TryGetHeader(string name, [NotNullWhen(true)] out string? value)
    {
        value = EnumerateHeaders().FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        return value != null;
    }
    protected override bool TryGetHeaderValues(string name, [NotNullWhen(true)] out IEnumerable<string>? values)
    {
        values = TryGetHeader(name, out var v) ? [v] : null;
        return values != null;
    }

    private static string Supported => $"1.0, {ComputeServer.LatestVersion.Major}.{ComputeServer.LatestVersion.Minor}";
}

internal static class ComputeErrors
{
    public static RequestFailedException NotFound(string detail) =>
        Fail(404, new Dictionary<string, object> { ["title"] = "Not Found", ["status"] = 404, ["detail"] = detail });

    public static RequestFailedException BadRequest(string field, string message) =>
        Fail(400, new Dictionary<string, object>
        {
            ["title"] = "One or more validation errors occurred.", ["status"] = 400,
            ["errors"] = new Dictionary<string, string[]> { [field] = [message] },
        });

    private static RequestFailedException Fail(int status, object body) =>
        new(new ComputeResponse(status, JsonSerializer.Serialize(body)));
}

/// <summary>Ends a running operation as Failed with this message.</summary>
internal sealed class OperationFailedException(string message) : Exception(message);

// Replaces the Pelsara.IdentityClient package (a stand-in written for this repo).
using System.Diagnostics.CodeAnalysis;
using Azure;
using Azure.Core;

namespace Pelsara.IdentityClient;

/// <summary>A response of the in-memory identity store.</summary>
internal sealed class StubResponse(int status, string? content = null) : Response
{
    public override int Status => status;
    public override string ReasonPhrase => status switch { 200 => "OK", 204 => "No Content", 400 => "Bad Request", 404 => "Not Found", _ => "" };
    public override Stream? ContentStream { get; set; } = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content ?? ""));
    public override string ClientRequestId { get; set; } = Guid.NewGuid().ToString();
    public override void Dispose() => ContentStream?.Dispose();
    protected override bool ContainsHeader(string name) => false;
    protected override IEnumerable<HttpHeader> EnumerateHeaders() => [];
    protected override bool TryGetHeader(string name, [NotNullWhen(true)] out string? value) { value = null; return false; }
    protected override bool TryGetHeaderValues(string name, [NotNullWhen(true)] out IEnumerable<string>? values) { values = null; return false; }
}

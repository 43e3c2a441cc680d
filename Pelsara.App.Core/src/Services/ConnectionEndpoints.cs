namespace Pelsara.App.Services;

/// <summary>
/// Identity and compute (API) endpoints discovered from an pelsara installation.
/// </summary>
public record ConnectionEndpoints(string IdentityEndpoint, string ComputeEndpoint);

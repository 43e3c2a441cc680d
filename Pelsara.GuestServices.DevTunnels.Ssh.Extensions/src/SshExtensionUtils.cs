/*
 * Holds one shared JSON serializer configuration that maps property names to camel case.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.DevTunnels.Ssh;

namespace Pelsara.GuestServices.DevTunnels.Ssh.Extensions;

public static class SshExtensionUtils
{
    /// <summary>
    /// Shared instance: changing its settings after its first serializer use throws.
    /// </summary>
    public static readonly JsonSerializerOptions FileTransferOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

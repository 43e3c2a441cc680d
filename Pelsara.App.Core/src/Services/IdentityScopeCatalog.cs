/*
 * Static table of the scopes the app knows, each with a description and the scopes it implies,
 * plus the role id used when creating super-admin clients. KnownScope carries System.Text.Json
 * property names, so it serializes with lowercase keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsara.App.Services;

/// <summary>
/// Known identity scopes and the scopes each one includes.
/// </summary>
public static class IdentityScopeCatalog
{
    /// <summary>
    /// Role id that CreateClient puts in a new client's Roles when super-admin is requested. It is
    /// a role, not a scope, so it does not appear in Scopes.
    /// </summary>
    public const string SuperAdminRoleId = "e5e83176-7543-4d01-baea-08a00ea064a6";

    /// <summary>
    /// Fourteen entries. Each Includes array already holds the full transitive set, so one lookup
    /// gives every implied scope with no recursion. For example, compute:write lists
    /// compute:catlets:read itself, even though compute:read, which it also lists, covers it.
    /// Adding a scope under a parent means adding it to every ancestor's array as well.
    /// </summary>
    public static readonly IReadOnlyList<KnownScope> Scopes = new[]
    {
        new KnownScope("compute:read", "Grants read access to the compute API",
            new[] { "compute:catlets:read", "compute:genes:read", "compute:projects:read" }),
        new KnownScope("compute:write", "Grants write access to the compute API",
            new[] { "compute:read", "compute:catlets:write", "compute:catlets:read",
                "compute:catlets:control", "compute:catlets:remote-access",
                "compute:genes:write", "compute:genes:read",
                "compute:projects:write", "compute:projects:read" }),
        new KnownScope("compute:catlets:read", "Grants read access for catlets", Array.Empty<string>()),
        new KnownScope("compute:catlets:write", "Grants write access for catlets",
            new[] { "compute:catlets:read", "compute:catlets:control", "compute:catlets:remote-access" }),
        new KnownScope("compute:catlets:control", "Grants control access (start, stop) for catlets",
            new[] { "compute:catlets:read", "compute:catlets:remote-access" }),
        new KnownScope("compute:catlets:remote-access", "Grants remote SSH channel access for catlets",
            Array.Empty<string>()),
        new KnownScope("compute:genes:read", "Grants read access for genes", Array.Empty<string>()),
        new KnownScope("compute:genes:write", "Grants write access for genes", new[] { "compute:genes:read" }),
        new KnownScope("compute:projects:read", "Grants read access for projects", Array.Empty<string>()),
        new KnownScope("compute:projects:write", "Grants write access for projects", new[] { "compute:projects:read" }),
        new KnownScope("identity:read", "Grants read access to the identity API",
            new[] { "identity:clients:read" }),
        new KnownScope("identity:write", "Grants write access to the identity API",
            new[] { "identity:read", "identity:clients:write", "identity:clients:read" }),
        new KnownScope("identity:clients:read", "Grants read access for identity clients", Array.Empty<string>()),
        new KnownScope("identity:clients:write", "Grants write access for identity clients",
            new[] { "identity:clients:read" })
    };
}

/// <summary>
/// Includes never contains the scope's own name, and leaf scopes carry an empty array rather than
/// null.
/// </summary>
public record KnownScope(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("includes")] string[] Includes);

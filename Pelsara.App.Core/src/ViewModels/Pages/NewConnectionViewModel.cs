/*
 * Backs the page for adding a connection, driven by string commands from the view that carry JSON
 * payloads. A local client is created directly, or, if a client with that name already exists,
 * after a confirmation dialog. A provided client is added from an id, a private key and two
 * endpoint URLs. When there is a conflict, CreateLocalAsync stores the request, the conflicting
 * ClientId and the dialog content in the pending fields. Receive(ResolveLocalClientDecision) then
 * takes and clears them and calls reuse or replace. IsCreating is the shared busy flag, published
 * to the view through GetViewData and GetViewStateProperties.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages;

public partial class NewConnectionViewModel : PageViewModel, IRecipient<CurrentPelsaraClientChanged>,
    IRecipient<ResolveLocalClientDecision>
{
    private readonly IConnectionManagementService _connectionManagementService;
    private readonly IPelsaraConfigurationReaderService _configurationReader;
    private readonly UserInfo _userInfo;

    /// <summary>
    /// Create-local request that must pass through the reuse/replace
    /// confirmation before the connection is created.
    /// </summary>
    private CreateLocalRequest? _pendingLocalRequest;

    /// <summary>
    /// ClientId of the existing-but-incompatible client the confirmation refers
    /// to; the reuse/replace service calls run against it after the dialog.
    /// </summary>
    private string? _pendingConflictClientId;

    /// <summary>
    /// Dialog content for the confirmation; the reuse/replace choice is read
    /// back from it when the dialog completes.
    /// </summary>
    private ResolveLocalClientContent? _pendingResolveContent;

    /// <summary>
    /// Busy flag for both create paths. On the conflict path it stays true from CreateLocalAsync
    /// until the decision message is handled.
    /// </summary>
    [ObservableProperty]
    private bool _isCreating;

    public NewConnectionViewModel(IMessenger messenger, ILogger log,
        IConnectionManagementService connectionManagementService,
        IPelsaraConfigurationReaderService configurationReader, UserInfo userInfo)
        : base(messenger, log)
    {
        _connectionManagementService = connectionManagementService;
        _configurationReader = configurationReader;
        _userInfo = userInfo;
    }

    public void Receive(CurrentPelsaraClientChanged message)
    {
        // CanCreateLocal depends on the current client, so a client change republishes the page
        // state.
        Messenger.Send(new PageStateChanged());
    }

    public override string PageName => "new-connection";
    public override string HeaderTitle => "Add Connection";

    /// <summary>
    /// With no current client the null-conditional yields null, so only admins may create a local
    /// client.
    /// </summary>
    private bool CanCreateLocal => _userInfo.IsAdmin || _configurationReader.CurrentClient?.Configuration == "zero";

    /// <summary>
    /// DefaultName comes from the operating system user name. The JSON property names are the
    /// snake_case ones declared on ViewData.
    /// </summary>
    public override object? GetViewData() =>
        new ViewData(Environment.UserName, _userInfo.IsAdmin, CanCreateLocal, IsCreating);

    /// <summary>
    /// Appends IsCreating to the base list of view state property names. If the base returns two
    /// names, the result holds three, with IsCreating last.
    /// </summary>
    protected override string[] GetViewStateProperties()
    {
        var properties = base.GetViewStateProperties();
        var result = new string[properties.Length + 1];
        properties.AsSpan().CopyTo(result);
        result[^1] = nameof(IsCreating);
        return result;
    }

    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "create_local_connection":
                // Fire-and-forget: both async handlers catch their own exceptions and report them
                // through OnError.
                _ = CreateLocalAsync(data);
                break;
            case "add_provided_connection":
                _ = AddProvidedAsync(data);
                break;
            case "manual_create_client":
                Messenger.Send(new GotoPathMessage(["identities", "new-client"]));
                break;
            case "elevate_for_local":
                // Asks the application to elevate, carrying "settings/new-connection" as the
                // startup path in the payload.
                Messenger.Send(new ApplicationMessage
                {
                    Type = ApplicationMessageType.Elevate,
                    Payload = new StartupAppState { Path = "settings/new-connection" }
                });
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    private async Task CreateLocalAsync(string? json)
    {
        if (string.IsNullOrEmpty(json)) return;

        // Stops a second create from starting while the first is running or waiting on the
        // confirmation dialog.
        if (IsCreating) return; // Guard against double-clicks

        try
        {
            IsCreating = true;
            // Malformed JSON throws from Deserialize, and the catch below reports it like the
            // missing-name case.
            var req = JsonSerializer.Deserialize<CreateLocalRequest>(json);
            if (req == null || string.IsNullOrWhiteSpace(req.Name))
                throw new InvalidOperationException("A connection name is required.");

            // Creating a local client under an existing name updates (and may
            // replace) that existing client, so check first and let the user
            // decide which client should back the connection.
            var conflict = await _connectionManagementService.CheckLocalClientConflictAsync(
                req.Name, req.IsSuperAdmin, req.AllowIdentityManagement, CancellationToken);

            // No conflict: create directly, clear the busy flag, then navigate back.
            if (conflict == null)
            {
                await _connectionManagementService.CreateLocalClientAsync(req.Name, req.IsSuperAdmin,
                    req.AllowIdentityManagement, req.SetAsDefault, CancellationToken);

                IsCreating = false;
                NavigateBack();
            }
            else
            {
                // Conflict: keep what the decision handler needs. IsCreating stays true so further
                // create clicks are ignored until the dialog completes.
                _pendingLocalRequest = req;
                _pendingConflictClientId = conflict.ClientId;
                _pendingResolveContent = BuildResolveContent(req, conflict);

                // The ResolveLocalClientDecision passed here is the message type this class
                // receives in Receive(ResolveLocalClientDecision).
                ShowConfirmationDialog(
                    "Client already exists",
                    _pendingResolveContent,
                    new ResolveLocalClientDecision(),
                    "Continue",
                    "Cancel",
                    "ResolveLocalClientTemplate");
            }
        }
        catch (Exception e)
        {
            // Clears the busy flag set above so the user can retry after an error.
            IsCreating = false;
            OnError(e);
        }
    }

    /// <summary>
    /// async void because it is a messenger handler. Exceptions from the service calls are caught
    /// below, so none escape.
    /// </summary>
    public async void Receive(ResolveLocalClientDecision message)
    {
        var req = _pendingLocalRequest;
        var resolveContent = _pendingResolveContent;
        var conflictClientId = _pendingConflictClientId;

        // Pending state is cleared before any await, so a repeated decision message finds nulls
        // and only resets IsCreating.
        _pendingLocalRequest = null;
        _pendingResolveContent = null;
        _pendingConflictClientId = null;

        if (!message.Confirmed || req == null || resolveContent == null || conflictClientId == null)
        {
            IsCreating = false;
            return;
        }

        try
        {
            // ReuseSelected is read back from the dialog content the user edited. Replace passes
            // the requested permission flags, while reuse passes only the name and default
            // setting.
            if (resolveContent.ReuseSelected)
            {
                await _connectionManagementService.ReuseLocalClientAsync(conflictClientId, req.Name,
                    req.SetAsDefault, CancellationToken);
            }
            else
            {
                await _connectionManagementService.ReplaceLocalClientAsync(conflictClientId, req.Name,
                    req.IsSuperAdmin, req.AllowIdentityManagement, req.SetAsDefault, CancellationToken);
            }

            NavigateBack();
        }
        catch (Exception e)
        {
            OnError(e);
        }
        finally
        {
            IsCreating = false;
        }
    }

    /// <summary>
    /// Requested scopes are derived from the flags the same way DescribePermissions reads them. For
    /// example, AllowIdentityManagement true with IsSuperAdmin false summarises as "compute access,
    /// manages clients".
    /// </summary>
    private static ResolveLocalClientContent BuildResolveContent(CreateLocalRequest req,
        LocalClientConflict conflict)
    {
        var content = new ResolveLocalClientContent
        {
            ClientName = req.Name,
            ExistingSummary = DescribePermissions(conflict.ExistingScopes, conflict.ExistingSuperAdmin),
            RequestedSummary = DescribePermissions(
                req.AllowIdentityManagement
                    ? ["compute:write", "identity:write"]
                    : ["compute:write"],
                req.IsSuperAdmin),
            // Only reuse is offered for the client currently in use.
            CanReplace = !conflict.IsCurrentConnection,
        };

        // For the current connection only reuse is preselected and ReplaceSelected keeps its
        // initial value. Otherwise reuse is preselected for a compatible client and replace for an
        // incompatible one.
        if (conflict.IsCurrentConnection)
        {
            content.ReuseSelected = true;
        }
        else
        {
            content.ReuseSelected = conflict.IsCompatible;
            content.ReplaceSelected = !conflict.IsCompatible;
        }

        return content;
    }

    /// <summary>
    /// Parts are joined in a fixed order. Any scope with the "compute:" prefix counts as compute
    /// access, but only the exact "identity:write" counts as managing clients. For example,
    /// ["compute:read"] with superAdmin true gives "Super Admin, compute access", and an empty list
    /// without super admin gives "no access".
    /// </summary>
    private static string DescribePermissions(IReadOnlyList<string> scopes, bool superAdmin)
    {
        var parts = new List<string>();
        if (superAdmin) parts.Add("Super Admin");
        if (scopes.Any(s => s.StartsWith("compute:", StringComparison.Ordinal)))
            parts.Add("compute access");
        if (scopes.Contains("identity:write")) parts.Add("manages clients");

        return parts.Count > 0 ? string.Join(", ", parts) : "no access";
    }

    private async Task AddProvidedAsync(string? json)
    {
        if (string.IsNullOrEmpty(json)) return;

        try
        {
            IsCreating = true;
            var req = JsonSerializer.Deserialize<AddProvidedRequest>(json);
            // Id and private key must be non-blank. Name is optional, and the id stands in for it
            // below.
            if (req == null || string.IsNullOrWhiteSpace(req.Id) || string.IsNullOrWhiteSpace(req.PrivateKey))
                throw new InvalidOperationException("Client id and private key are required.");

            // Both endpoints must parse as absolute URIs, so a relative value such as "/identity"
            // is rejected before any service call.
            if (!Uri.TryCreate(req.IdentityEndpoint, UriKind.Absolute, out var identityUri))
                throw new InvalidOperationException("The identity endpoint must be a valid absolute URL.");

            if (!Uri.TryCreate(req.ComputeEndpoint, UriKind.Absolute, out var computeUri))
                throw new InvalidOperationException("The compute endpoint must be a valid absolute URL.");

            // A name of null, empty or whitespace is replaced by the id.
            await _connectionManagementService.AddProvidedClientAsync(req.Id,
                string.IsNullOrWhiteSpace(req.Name) ? req.Id : req.Name, req.PrivateKey, identityUri,
                computeUri, req.SetAsDefault, CancellationToken);

            NavigateBack();
        }
        catch (Exception e)
        {
            OnError(e);
        }
        finally
        {
            // Runs on both success and failure, so the flag never stays set after this method
            // ends.
            IsCreating = false;
        }
    }

    /// <summary>
    /// Serialized by GetViewData for the view, using the snake_case names below.
    /// </summary>
    private record ViewData(
        [property: JsonPropertyName("default_name")]
        string DefaultName,
        [property: JsonPropertyName("is_admin")]
        bool IsAdmin,
        [property: JsonPropertyName("can_create_local")]
        bool CanCreateLocal,
        [property: JsonPropertyName("is_creating")]
        bool IsCreating);

    /// <summary>
    /// JSON payload of the create_local_connection command. Name must be non-blank, which
    /// CreateLocalAsync checks after deserializing.
    /// </summary>
    private record CreateLocalRequest(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("is_super_admin")]
        bool IsSuperAdmin,
        [property: JsonPropertyName("allow_identity_management")]
        bool AllowIdentityManagement,
        [property: JsonPropertyName("set_as_default")]
        bool SetAsDefault);

    /// <summary>
    /// JSON payload of the add_provided_connection command. The endpoints stay strings here and are
    /// validated as absolute URIs in AddProvidedAsync.
    /// </summary>
    private record AddProvidedRequest(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("private_key")]
        string PrivateKey,
        [property: JsonPropertyName("identity_endpoint")]
        string IdentityEndpoint,
        [property: JsonPropertyName("compute_endpoint")]
        string ComputeEndpoint,
        [property: JsonPropertyName("set_as_default")]
        bool SetAsDefault);
}

using CommunityToolkit.Mvvm.Messaging.Messages;
using Pelsara.ClientRuntime.Configuration.Model;

namespace Pelsara.App.Messages;

/// <summary>
/// Broadcast when a client has been created
/// </summary>
public record ClientCreatedEvent(
    string ClientId, 
    string ClientName, 
    string Configuration);

/// <summary>
/// Event broadcast when a client operation starts
/// </summary>
public record OperationStartedEvent(
    string OperationId,
    string OperationType,
    string Description,
    string CredentialsId
    );

/// <summary>
/// Event broadcast when client operation progresses
/// </summary>
public record OperationProgressEvent(
    string OperationId,
    int Progress,
    string Message);

/// <summary>
/// Event broadcast when a client operation completes
/// </summary>
public record OperationCompletedEvent(
    string OperationId,
    bool Success,
    string CredentialsId,
    string Error = null);

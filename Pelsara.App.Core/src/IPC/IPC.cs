/*
 * Defines the wire format that both pipe ends share. Each message is a MessageEnvelope serialized
 * as one JSON line. Its Message string names the request or response kind, and its Data holds the
 * typed payload as a raw JSON element. PipeMessages writes and reads these envelopes, and the name
 * constants and DTO classes pair each message name with the shape of its payload.
 */
using System.Text.Json;
using Pelsara.App.Services;

namespace Pelsara.App.IPC;

/// <summary>
/// Because Data is a JsonElement, an envelope can be parsed before the payload type is known, and
/// the payload is deserialized only after Message has been checked.
/// </summary>
public class MessageEnvelope
{
    public required string Message { get; init; }
    public required JsonElement Data { get; init; }
}

public static class PipeMessages
{
    public static async Task WriteMessage<T>(Stream stream, string message, T data, CancellationToken cancellationToken)
    {
        // A fixed 5-second timer is linked with the caller's token, so whichever fires first
        // cancels the wait for the write and the flush.
        using var writeCts = new CancellationTokenSource(5000);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(writeCts.Token, cancellationToken);
        var localToken = cts.Token;

        var msg = JsonSerializer.Serialize(new MessageEnvelope()
        {
            Message = message,
            Data = JsonSerializer.SerializeToElement(data)
        });

        // leaveOpen keeps the stream usable after the writer is disposed. Default serializer
        // output contains no raw newlines, so WriteLineAsync frames exactly one message.
        await using var writer = new StreamWriter(stream, leaveOpen: true);
        await writer.WriteLineAsync(msg).WaitAsync(localToken);
        await writer.FlushAsync(localToken);
    }

    /// <summary>
    /// Returns default both for a null envelope and for any deserialization failure, so callers
    /// cannot tell a missing payload from a malformed one.
    /// </summary>
    public static T? ReadMessage<T>(MessageEnvelope? envelope)
    {
        try
        {
            return envelope is { } ? 
                JsonSerializer.Deserialize<T>(envelope.Data) 
                : default;
        }
        catch (Exception)
        {
            // ignored
            return default;
        }
    }
}

public class PipeRequestNames
{
    public const string SystemInfo = "system_info_request";
    public const string ProductInfo = "product_info_request";
    public const string ProductState = "product_state_request";
    public const string UpdateProductState = "update_product_state_request";
    public const string UpdatingProducts = "updating_products_request";
    public const string ModulesState = "modules_state_request";
    public const string UpdateModulesState = "update_modules_state_request";
    public const string UpdatingModules = "updating_modules_request";
    public const string InstallModeChange = "install_mode_change_request";
}

public class PipeResponseNames
{
    public const string Error = "error";
    public const string SystemInfo = "system_info_response";
    public const string ProductInfo = "product_info_response";
    public const string ProductState = "product_state_response";
    public const string BooleanResponse = "boolean_response";
}
public class ProductInfoRequest
{
    public required string Product { get; set; }
    public required string Component { get; set; }
    public string? Version { get; set; }
}
public class InstallModeChangeRequest
{
    public required bool InstallMode { get; set; }
    
}

public class ProductInfoResponse
{
    public required  ViewModels.ViewData.Installations.ProductInfo Product { get; set; }
}

public class ProductStatesResponse
{
    public required ViewModels.ViewData.Installations.ProductState[] ProductStates { get; set; }
}
public class SystemInfoRequest
{
    public bool Collect { get; set; }
    public bool PendingRestart { get; set; }
}
public class SystemInfoResponse
{
    public SystemInfo? SystemInfo { get; set; }
    public bool PendingRestart { get; set; }
}
public class ErrorResponse 
{ 
    public string? Error { get; set; }
};

public class UpdateProductStateRequest
{
    public required bool LocalState { get; set; } = false;
};

/// <summary>
/// Serializes to an empty JSON object for requests that carry no data.
/// </summary>
public class EmptyRequest
{
}

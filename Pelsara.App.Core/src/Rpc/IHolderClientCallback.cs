using PolyType;
using StreamJsonRpc;

namespace Pelsara.App.Rpc;

/// <summary>Callback the holder invokes on each connected client.</summary>
[JsonRpcContract]
[GenerateShape]
public partial interface IHolderClientCallback
{
    /// <summary>
    /// The holder allows each call 10 seconds before dropping the client, so implementations should
    /// return promptly.
    /// </summary>
    Task OnTopicChangedAsync(TopicSnapshot snapshot);

    Task OnInstallModeChangedAsync(bool installing);
}

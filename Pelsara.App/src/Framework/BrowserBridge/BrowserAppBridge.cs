/*
 * COM-visible bridge that forwards calls to an IBridgeOwner and returns the owner's data as
 * snake_case JSON strings. It also keeps the page path and instance last set through SetPageInfo.
 * When a page reports that it has loaded, the bridge compares instances to decide whether the
 * owner should resync the page or only mark it as in sync.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Pelsara.App.Framework.BrowserBridge;

[ComVisible(true)]
public class BrowserAppBridge
{
    /// <summary>
    /// Shared by all bridges; a property such as DisplayName serializes as display_name.
    /// </summary>
    private static JsonSerializerOptions _serializerOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private readonly IBridgeOwner _owner;
    private PageInfo _pageInfo;

    public BrowserAppBridge(IBridgeOwner owner)
    {
        _owner = owner;
        _pageInfo = new PageInfo();
    }

    public void SendCommand(string command, string data)
    {
        _owner.SendCommand(command, data);
    }

    public PageInfo GetPageInfo()
    {
        return _pageInfo;
    }

    public void SetPageInfo(string path, string instance)     
    {
        _pageInfo.Path = path;
        _pageInfo.Instance = instance;
    }

    public async Task<string> GetSystemInfo()
    {
        return JsonSerializer.Serialize(await _owner.GetSystemInfo(), _serializerOptions);
    }


    public string GetUserInfo()
    {
        return JsonSerializer.Serialize(_owner.GetUserInfo(), _serializerOptions);
    }


    public string GetAccountInfo()
    {
        return JsonSerializer.Serialize(_owner.GetAccountInfo(), _serializerOptions);
    }

    /// <summary>
    /// A null owner state yields an empty transfer with HasState false. Otherwise the runtime type
    /// is used, so properties of derived types serialize, and that type's short name travels with
    /// the JSON.
    /// </summary>
    public StateTransfer GetPageState()
    {
        var state = _owner.GetPageState();

        if (state == null)
            return new StateTransfer();

        var data = JsonSerializer.Serialize(state, state.GetType(), _serializerOptions);
        return new StateTransfer { HasState = true, Json = data, Type = state.GetType().Name };
    }

    public void PageLoaded(string pageInstance)
    {
        // Only a match with the instance stored by SetPageInfo counts as in sync; any mismatch
        // triggers SyncPage.
        if (pageInstance == _pageInfo.Instance)
        {
            _owner.PageInSync();
            return;
        }

        _owner.SyncPage();
    }

    #region Types

    [ComVisible(true)]
    public class StateTransfer
    {
        public string Type { get; set; }
        public string Json { get; set; }

        public bool HasState { get; set; }
    }

    [ComVisible(true)]
    public class PageInfo
    {
        public string Path { get; set; }
        public string Instance { get; set; }
    }

    #endregion
}

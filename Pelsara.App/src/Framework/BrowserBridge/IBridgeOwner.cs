/*
 * What a browser bridge needs from its host: page state, system, user and account info, a way to
 * send commands with data, and page sync calls.
 */
using Pelsara.App.Services;
using Microsoft.Web.WebView2.Core;

using System.Text.Json;
using System.Threading.Tasks;

namespace Pelsara.App.Framework.BrowserBridge;

public interface IBridgeOwner
{
    object GetPageState();
    ValueTask<SystemInfo> GetSystemInfo();
    UserInfo GetUserInfo();
    AccountInfoData GetAccountInfo();

    void SendCommand(string command, string data);

    void PageInSync();
    void SyncPage();
}

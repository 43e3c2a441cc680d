// The web UI of every page: shows the page's view data as a tree and offers the commands its view
// model handles (named by the page's index.html), each sent with the text of the data box. The
// page's #data-shapes list says what data a command expects; it becomes the data box's placeholder.
const bridge = chrome.webview.hostObjects.bridge;
const commands = (document.currentScript.dataset.commands || "").split(" ").filter(Boolean);

const title = document.body.appendChild(document.createElement("h2"));
const bar = document.body.appendChild(document.createElement("div"));
const data = document.body.appendChild(document.createElement("textarea"));
const host = document.body.appendChild(document.createElement("div"));
const view = document.body.appendChild(document.createElement("div"));
const noData = "command data (text or JSON)";
const shapes = Object.fromEntries([...document.querySelectorAll("#data-shapes li")]
    .map(li => [li.dataset.command, li.textContent]));
data.placeholder = noData;
data.style.width = "100%";
for (const command of commands) {
    const button = bar.appendChild(document.createElement("button"));
    button.textContent = command;
    button.title = shapes[command] || "no data";
    button.onmouseenter = button.onfocus = () => data.placeholder = shapes[command] || noData;
    button.onclick = () => {
        if (command === "restart-computer" && !confirm("Restart the computer now?")) return;
        bridge.SendCommand(command, data.value);
    };
}

function tree(value) {
    if (typeof value === "string") {
        const text = document.createElement("span");
        text.style.whiteSpace = "pre-wrap";
        text.textContent = value;
        return text;
    }
    if (value === null || typeof value !== "object")
        return document.createTextNode(JSON.stringify(value));
    const list = document.createElement("ul");
    for (const [key, child] of Object.entries(value)) {
        const item = list.appendChild(document.createElement("li"));
        item.append(key + ": ", tree(child));
    }
    return list;
}

async function showState() {
    const state = await bridge.GetPageState();
    view.replaceChildren(await state.HasState ? tree(JSON.parse(await state.Json)) : "No view data");
}

async function showHost() {
    const parts = { account: bridge.GetAccountInfo(), user: bridge.GetUserInfo(), system: bridge.GetSystemInfo() };
    for (const key in parts) parts[key] = JSON.parse(await parts[key]);
    host.replaceChildren(tree(parts));
}

async function pageChanged() {
    const info = await bridge.GetPageInfo();
    title.textContent = await info.Path;
    await showState();
    await bridge.PageLoaded(await info.Instance);
}

chrome.webview.addEventListener("message", e => {
    if (e.data === "pageChanged") pageChanged();
    else if (e.data === "pageStateChanged") showState();
    else if (e.data === "accountChanged") { showHost(); showState(); }
});
showHost();
showState();

// The web UI of every page: shows the page's view data as a tree and offers the commands its view
// model handles (named by the page's index.html), each sent with the text of the data box.
const bridge = chrome.webview.hostObjects.bridge;
const commands = (document.currentScript.dataset.commands || "").split(" ").filter(Boolean);

const title = document.body.appendChild(document.createElement("h2"));
const bar = document.body.appendChild(document.createElement("div"));
const data = document.body.appendChild(document.createElement("textarea"));
const view = document.body.appendChild(document.createElement("div"));
data.placeholder = "command data (text or JSON)";
data.style.width = "100%";
for (const command of commands) {
    const button = bar.appendChild(document.createElement("button"));
    button.textContent = command;
    button.onclick = () => bridge.SendCommand(command, data.value);
}

function tree(value) {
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

async function pageChanged() {
    const info = await bridge.GetPageInfo();
    title.textContent = await info.Path;
    await showState();
    await bridge.PageLoaded(await info.Instance);
}

chrome.webview.addEventListener("message", e => {
    if (e.data === "pageChanged") pageChanged();
    else if (e.data === "pageStateChanged" || e.data === "accountChanged") showState();
});
showState();

// Reports every window of this browser profile, with its tabs, to the native messaging host: one
// windowState message per window (the fields NativeMessagingProtocol and BrowserWindowState read),
// at start and, debounced, after window and tab changes.
const HOST = 'com.projectdesk.nativehost';
const BROWSER = navigator.userAgent.includes('Edg/') ? 'edge' : 'chrome';
let port = null;
let timer = null;

// A random id kept in local storage stands for the profile, so it is stable and never blank.
async function profileId() {
  const { profileId } = await chrome.storage.local.get('profileId');
  if (profileId) return profileId;
  const id = crypto.randomUUID();
  await chrome.storage.local.set({ profileId: id });
  return id;
}

// The host runs while the port is open; a closed port (host gone or not registered) is opened
// again at the next report.
function send(message) {
  if (!port) {
    port = chrome.runtime.connectNative(HOST);
    port.onDisconnect.addListener(() => {
      void chrome.runtime.lastError;
      port = null;
    });
  }
  port.postMessage(message);
}

async function report() {
  const profile = await profileId();
  for (const w of await chrome.windows.getAll({ populate: true })) {
    send({
      type: 'windowState',
      // Window ids last for the window's life; the profile id keeps them apart across browsers
      // and profiles, which share the host's one state file.
      logicalBrowserWindowId: `${profile}:${w.id}`,
      browser: BROWSER,
      profile,
      windowId: w.id,
      focused: w.focused,
      state: w.state,
      left: w.left,
      top: w.top,
      width: w.width,
      height: w.height,
      tabs: (w.tabs || []).map((t) => ({
        url: t.url || t.pendingUrl || '',
        title: t.title,
        index: t.index,
        active: t.active,
        pinned: t.pinned,
        groupId: t.groupId,
      })),
    });
  }
}

function schedule() {
  clearTimeout(timer);
  timer = setTimeout(report, 1000);
}

for (const event of [
  chrome.windows.onCreated, chrome.windows.onRemoved, chrome.windows.onFocusChanged, chrome.windows.onBoundsChanged,
  chrome.tabs.onCreated, chrome.tabs.onUpdated, chrome.tabs.onRemoved, chrome.tabs.onMoved,
  chrome.tabs.onActivated, chrome.tabs.onAttached, chrome.tabs.onDetached, chrome.tabs.onReplaced,
]) {
  event.addListener(schedule);
}

schedule();

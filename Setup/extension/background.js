chrome.runtime.sendNativeMessage("cn.solrelio.torvovex_updater", { action: "check" }, (reply) => {
  if (reply && reply.ok === true) chrome.runtime.reload();
});

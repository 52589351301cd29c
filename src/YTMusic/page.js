// Injected into every YouTube Music document. Reads the player bar and the video element and posts
// the playback state to the host as a JSON string when it changes and about once a second while
// playing; window.ytmCommand({cmd, t}) runs prev, toggle, next or seek (t seconds) for the host.
(() => {
  const bar = sel => document.querySelector("ytmusic-player-bar " + sel);
  let last = "", lastSent = 0;
  function state() {
    const v = document.querySelector("video");
    const art = bar("img.image");
    return {
      title: (bar(".title")?.textContent || "").trim(),
      artist: (bar(".byline")?.textContent || "").split("•")[0].trim(),
      art: art?.src || "",
      playing: !!v && !v.paused,
      pos: v ? Math.floor(v.currentTime) : 0,
      dur: v && isFinite(v.duration) ? Math.floor(v.duration) : 0
    };
  }
  setInterval(() => {
    const s = state(), json = JSON.stringify(s);
    if (json === last && !(s.playing && Date.now() - lastSent >= 1000)) return;
    last = json; lastSent = Date.now();
    window.chrome?.webview?.postMessage(json);
  }, 250);
  window.ytmCommand = ({ cmd, t }) => {
    const v = document.querySelector("video");
    if (cmd === "prev") bar(".previous-button")?.click();
    else if (cmd === "toggle") bar("#play-pause-button")?.click();
    else if (cmd === "next") bar(".next-button")?.click();
    else if (cmd === "seek" && v) v.currentTime = t;
  };
})();

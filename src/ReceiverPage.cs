/*
 * Builds the complete phone-side page for one drop session as a single HTML string, with inline
 * styles and a script. Html derives escaped URLs for the session's file, save and clear endpoints
 * from the token, asks ItemHtml for one preview tile per item, and interpolates everything into
 * the markup. In the browser the script polls /current for transfer progress, posts to the save or
 * clear endpoint, and switches which button group is visible according to the JSON reply.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace DropToPhone;

internal static class ReceiverPage
{
    public static string Html(DropSession session)
    {
        // The display name is HTML-encoded because it goes into markup; the script later receives
        // its own JSON-serialized copy of the same name for a JavaScript string.
        var name = WebUtility.HtmlEncode(DropKinds.DisplayName(session.Items));
        // Escaping keeps the token to one URL path segment, so a character such as / or ? in it
        // cannot change which route the three links below reach.
        var safeToken = Uri.EscapeDataString(session.Token);
        var downloadUrl = $"/d/{safeToken}/file";
        var savePc = $"/d/{safeToken}/save-pc";
        var clear = $"/d/{safeToken}/clear";
        // Video is checked before the count. A video session reads Play even with several items,
        // three photos read Open, and a single PDF or photo reads View.
        var primaryAction = session.IsVideo ? "Play" : session.Items.Count > 1 ? "Open" : "View";
        // Tiles are joined with no separator, and an empty item list gives an empty gallery.
        var grid = string.Join("", session.Items.Select(item => ItemHtml(safeToken, item)));
        // Projects each item to id, name and kind and serializes the list into a JSON array, which
        // becomes the items constant in the page script.
        var itemsJson = JsonSerializer.Serialize(session.Items.Select(i => new
        {
            id = i.Id,
            name = i.FileName,
            kind = i.Kind
        }));

        // The $$ raw string makes single braces literal CSS and JavaScript, while doubled braces
        // interpolate values. URLs and the display name pass through JsonSerializer so they arrive
        // in the script as quoted string literals. The script polls /current every 400 ms. While
        // the phase is sending, it shows the bar below a fraction of 0.99 and hides it at or above
        // that, and failed polls are ignored. Save swaps the pending buttons for the saved group
        // only when the reply has ok true. Discard and Clear share one handler that also removes
        // the preview and file details.
        return $$"""
<!DOCTYPE html>
<html lang="en">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>Sam's Drop to Phone</title>
  <style>
    :root { color-scheme: light; }
    * { box-sizing: border-box; }
    html, body {
      margin: 0;
      max-width: 100%;
      overflow-x: hidden;
      overflow-y: auto;
    }
    body {
      font-family: system-ui, -apple-system, Segoe UI, sans-serif;
      background: #f2f4f5;
      color: #1d2939;
      padding: 0;
      line-height: 1.45;
      position: relative;
      min-height: 100%;
    }
    .preview-wrap {
      margin: 0 0 12px;
      border-radius: 12px;
      overflow: hidden;
      background: #e8eaed;
    }
    .gallery {
      display: grid;
      grid-template-columns: repeat(auto-fill, minmax(140px, 1fr));
      gap: 8px;
    }
    .gallery.single { grid-template-columns: 1fr; }
    .tile {
      margin: 0;
      background: #e8eaed;
      border-radius: 10px;
      overflow: hidden;
      min-height: 88px;
    }
    .tile.file {
      display: flex;
      flex-direction: column;
      align-items: center;
      justify-content: center;
      gap: 6px;
      padding: 16px 8px;
      color: #475467;
      font-size: 0.8rem;
      text-align: center;
    }
    img, video {
      display: block;
      width: 100%;
      max-width: 100%;
      max-height: 320px;
      object-fit: contain;
      background: #e8eaed;
    }
    .xfer-label { font-size: 0.82rem; color: #475467; margin: 0 0 6px; }
    .xfer {
      display: none;
      height: 8px;
      border-radius: 99px;
      background: #e8eaed;
      overflow: hidden;
      margin: 0 0 12px;
    }
    .xfer.on { display: block; }
    .xfer > i {
      display: block;
      height: 100%;
      width: 0%;
      background: #0f766e;
      transition: width .2s linear;
    }
    {{BrandWebChrome.Css}}
  </style>
</head>
<body>
  {{BrandWebChrome.Bar("PC to iPhone on your Wi-Fi. No cloud.")}}
  <div class="phone-body">
    <p class="status" id="saveStatus">Ready. Save to Files · Downloads (this PC), or Discard.</p>
    <p class="xfer-label" id="xferLabel" hidden></p>
    <div class="xfer" id="xfer"><i id="xferBar"></i></div>
    <div class="preview-wrap">
      <div class="gallery{{(session.Items.Count == 1 ? " single" : "")}}">{{grid}}</div>
    </div>
    <div class="file-meta">
      <strong>{{name}}</strong>
      <span id="placeLabel">Ready to save to Files · Downloads (this PC)</span>
    </div>
    <div class="actions stack" id="pendingActions">
      <button class="btn primary" type="button" id="savePc">Save</button>
      <a class="btn quiet" href="{{downloadUrl}}" download="{{WebUtility.HtmlEncode(session.FileName)}}" id="downloadLink">Download in browser</a>
      <button class="btn danger" type="button" id="discardBtn">Discard</button>
    </div>
    <div class="actions" id="savedActions" hidden>
      <a class="btn primary" href="{{downloadUrl}}" target="_blank" rel="noopener">{{primaryAction}}</a>
      <button class="btn secondary" type="button" id="openPlace">Open folder</button>
      <a class="btn secondary" href="{{downloadUrl}}" download="{{WebUtility.HtmlEncode(session.FileName)}}">Share</a>
      <button class="btn quiet" type="button" id="clearBtn">Clear</button>
    </div>
  </div>
  {{BrandWebChrome.Sheets()}}
  <script>
    const items = {{itemsJson}};
    const saveStatus = document.getElementById('saveStatus');
    const placeLabel = document.getElementById('placeLabel');
    const pendingActions = document.getElementById('pendingActions');
    const savedActions = document.getElementById('savedActions');
    const xfer = document.getElementById('xfer');
    const xferBar = document.getElementById('xferBar');
    const xferLabel = document.getElementById('xferLabel');
    let savedPath = '';
    function note(msg) {
      saveStatus.textContent = msg;
      console.log('[Sam Drop to Phone]', msg);
    }
    function showProgress(on, fraction, label) {
      xfer.classList.toggle('on', !!on);
      xferLabel.hidden = !on;
      if (on) {
        xferBar.style.width = Math.round((fraction || 0) * 100) + '%';
        xferLabel.textContent = label || 'Working…';
      }
    }
    async function watchTransfer() {
      try {
        const res = await fetch('/current', { cache: 'no-store' });
        const data = await res.json();
        const p = data.progress || {};
        if (p.phase === 'sending' && p.fraction < 0.99) {
          showProgress(true, p.fraction, p.label || 'Sending…');
        } else if (p.phase === 'sending') {
          showProgress(false, 1, '');
        }
      } catch (_) { /* ignore */ }
    }
    function showSaved(path) {
      savedPath = path || '';
      pendingActions.hidden = true;
      savedActions.hidden = false;
      const place = path || 'Files · Downloads (this PC)';
      placeLabel.textContent = 'Saved to ' + place;
      note('Saved “' + {{JsonSerializer.Serialize(DropKinds.DisplayName(session.Items))}} + '” to ' + place + '. Next drop on the PC will appear here.');
    }
    async function clearDrop() {
      note('Clearing…');
      try {
        const res = await fetch({{JsonSerializer.Serialize(clear)}}, { method: 'POST', cache: 'no-store' });
        const data = await res.json();
        if (data.ok) {
          pendingActions.hidden = true;
          savedActions.hidden = true;
          const previewWrap = document.querySelector('.preview-wrap');
          const meta = document.querySelector('.file-meta');
          if (previewWrap) previewWrap.remove();
          if (meta) meta.remove();
          showProgress(false, 0, '');
          note('Cleared. Drop the next file on Windows — no need to scan again.');
        } else {
          note('Clear failed: ' + (data.error || res.status));
        }
      } catch (e) {
        note('Clear request failed: ' + e);
      }
    }
    document.querySelectorAll('video').forEach(el => {
      el.addEventListener('error', () => note('Video failed to load. Use Save.'));
    });
    document.querySelectorAll('img').forEach(el => {
      el.addEventListener('error', () => note('Preview failed to load. Use Save.'));
    });
    document.getElementById('downloadLink').addEventListener('click', () => {
      note('Browser download often cannot write files in this preview — use Save.');
    });
    document.getElementById('savePc').addEventListener('click', async () => {
      note('Saving…');
      try {
        const res = await fetch({{JsonSerializer.Serialize(savePc)}}, { method: 'POST', cache: 'no-store' });
        const data = await res.json();
        if (data.ok) {
          showSaved(data.saved);
        } else {
          note('Save failed: ' + (data.error || res.status));
        }
      } catch (e) {
        note('Save request failed: ' + e);
      }
    });
    document.getElementById('discardBtn').addEventListener('click', clearDrop);
    document.getElementById('clearBtn').addEventListener('click', clearDrop);
    document.getElementById('openPlace').addEventListener('click', () => {
      if (savedPath) {
        note('Saved on this PC: ' + savedPath);
      } else {
        note('Save first to get a folder path.');
      }
    });
    setInterval(watchTransfer, 400);
    watchTransfer();
  </script>
  {{BrandWebChrome.Script}}
</body>
</html>
""";
    }

    /// <summary>
    /// Returns the markup for one gallery tile. Video and photo kinds get a media element that
    /// loads from the item route. Any other kind, including an unrecognized string, gets a plain
    /// tile showing the encoded name.
    /// </summary>
    private static string ItemHtml(string safeToken, DropItem item)
    {
        // The token arrives already escaped, so only the item id is escaped here before it is
        // appended as its own path segment.
        var itemUrl = $"/d/{safeToken}/item/{Uri.EscapeDataString(item.Id)}";
        var safeName = WebUtility.HtmlEncode(item.FileName);
        if (item.Kind == "video")
        {
            // With preload set to none, the browser fetches no video data until the user starts
            // playback.
            return $"<div class=\"tile\"><video controls playsinline preload=\"none\" src=\"{itemUrl}\"></video></div>";
        }

        if (item.Kind == "photo")
        {
            return $"<div class=\"tile\"><img src=\"{itemUrl}\" alt=\"{safeName}\"></div>";
        }

        // Non-media files get no preview request; the tile shows only the name and a File label.
        return $"<div class=\"tile file\"><strong>{safeName}</strong><span>File</span></div>";
    }
}

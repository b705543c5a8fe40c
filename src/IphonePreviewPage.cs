using System.Net;

namespace DropToPhone;

/// <summary>
/// This PC's preview of what the phone shows: a waiting screen with the preparing progress, and
/// the current drop's receiver page in a full-size frame, swapped when the drop changes.
/// </summary>
internal static class IphonePreviewPage
{
    /// <summary>
    /// The raw string uses $$, so only {{...}} interpolates and the single braces in the CSS and
    /// script stay literal. The page polls /current every 700 ms. The frame's src is set only when
    /// the token changes, so an open drop isn't reloaded on each poll. With no drop the token is
    /// reset, so the next drop always loads. A failed poll changes only the status text and leaves
    /// what is shown as it was.
    /// </summary>
    public static string Html() => $$"""
<!DOCTYPE html>
<html lang="en">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{WebUtility.HtmlEncode(AppInfo.DisplayName)}}</title>
  <style>
    :root { color-scheme: light; }
    * { box-sizing: border-box; }
    html, body { margin: 0; height: 100%; }
    body {
      font-family: system-ui, -apple-system, Segoe UI, sans-serif;
      background: #f2f4f5;
      color: #1d2939;
      line-height: 1.45;
      position: relative;
      min-height: 100%;
    }
    iframe { display: block; width: 100%; height: 100vh; border: 0; }
    progress { display: block; width: 100%; height: 8px; accent-color: #0f766e; }
    {{BrandWebChrome.Css}}
  </style>
</head>
<body>
  <div id="waiting">
    {{BrandWebChrome.Bar("PC to iPhone on your Wi-Fi. No cloud.")}}
    <div class="phone-body">
      <p class="status" id="status">Waiting for a drop. Drop photos, videos, or files on the PC window.</p>
      <progress id="bar" max="1" value="0" hidden></progress>
    </div>
    {{BrandWebChrome.Sheets()}}
  </div>
  <iframe id="frame" title="Drop" hidden></iframe>
  <script>
    const waiting = document.getElementById('waiting');
    const frame = document.getElementById('frame');
    const status = document.getElementById('status');
    const bar = document.getElementById('bar');
    let token = '';
    async function poll() {
      try {
        const res = await fetch('/current', { cache: 'no-store' });
        const data = await res.json();
        const p = data.progress || {};
        if (data.drop) {
          if (data.token !== token) {
            token = data.token;
            frame.src = data.url;
          }
        } else {
          token = '';
          frame.removeAttribute('src');
          bar.hidden = !data.preparing;
          bar.value = p.fraction || 0;
          status.textContent = data.preparing
            ? (p.label || 'Preparing…')
            : 'Waiting for a drop. Drop photos, videos, or files on the PC window.';
        }
        frame.hidden = !data.drop;
        waiting.hidden = !!data.drop;
      } catch (_) {
        status.textContent = 'This PC is not answering. Is Drop to Phone running?';
      }
    }
    setInterval(poll, 700);
    poll();
  </script>
  {{BrandWebChrome.Script}}
</body>
</html>
""";
}

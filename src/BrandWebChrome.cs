/*
 * Builds the shared page chrome for the phone-facing HTML as plain strings: a stylesheet, a
 * branded header bar, two pop-up sheets and a small script that opens and closes them. The pieces
 * are linked only by ids and class names: Bar emits settingsBtn and aboutBtn, Sheets emits
 * settingsSheet and aboutSheet with data-close buttons, Script wires clicks between them, and Css
 * shows an overlay only while it carries the open class. Script runs at once when parsed, so it
 * has to be placed after the Bar and Sheets markup or it finds nothing to bind. Display text from
 * AppInfo and the caller's subtitle passes through WebUtility.HtmlEncode before it is inserted.
 */
using System.Net;

namespace DropToPhone;

/// <summary>
/// Holds no state, so every member can be called at any time and in any order while the page is
/// being assembled.
/// </summary>
internal static class BrandWebChrome
{
    /// <summary>
    /// Uses a raw string without a dollar sign, so the CSS braces stay literal and need no
    /// escaping. The [hidden] rule carries !important so it still hides elements whose own rules,
    /// such as .btn, set display to flex. .sheet-overlay is hidden until Script adds open. It is
    /// absolutely positioned with inset 0, so it covers its nearest positioned ancestor rather than
    /// the whole viewport.
    /// </summary>
    public static string Css => """
.brand-hero {
  display: flex;
  align-items: center;
  gap: 12px;
  padding: 28px 16px 16px;
  margin: 0;
  border-radius: 0;
  background: linear-gradient(135deg, #0f766e, #0f172a);
  color: #fff;
}
.brand-hero img {
  width: 48px;
  height: 48px;
  border-radius: 12px;
  flex-shrink: 0;
  background: #0b0d12;
}
.brand-hero .titles { flex: 1; min-width: 0; }
.brand-hero .titles strong {
  display: block;
  font-size: 1.05rem;
  font-weight: 700;
  line-height: 1.25;
}
.brand-hero .titles span {
  display: block;
  margin-top: 4px;
  font-size: 0.82rem;
  color: rgba(255,255,255,.85);
}
.hero-actions { display: flex; gap: 8px; flex-shrink: 0; }
.hero-icon {
  width: 36px;
  height: 36px;
  border: 0;
  border-radius: 50%;
  padding: 0;
  color: #fff;
  background: rgba(255,255,255,.18);
  cursor: pointer;
  display: flex;
  align-items: center;
  justify-content: center;
}
.hero-icon svg { display: block; }
.phone-body {
  padding: 16px;
  color: #1d2939;
}
.status {
  color: #475467;
  font-size: 0.95rem;
  margin: 0 0 1rem;
  line-height: 1.45;
}
.start-card, .file-meta {
  background: rgba(255,255,255,.72);
  border-radius: 14px;
  padding: 14px;
  margin: 0 0 1rem;
}
.start-card h2 {
  margin: 0 0 10px;
  font-size: 1rem;
}
.start-card p, .start-card li {
  margin: 0 0 8px;
  color: #475467;
  font-size: 0.9rem;
}
.start-card p:last-child, .start-card li:last-child { margin-bottom: 0; }
.file-meta strong { display: block; font-size: 0.95rem; }
.file-meta span { display: block; margin-top: 2px; color: #475467; font-size: 0.8rem; }
[hidden] { display: none !important; }
.actions {
  display: grid;
  grid-template-columns: 1fr 1fr;
  gap: 10px;
}
.actions.stack {
  grid-template-columns: 1fr;
}
.btn, button.btn, a.btn {
  display: flex;
  align-items: center;
  justify-content: center;
  gap: 6px;
  width: 100%;
  margin: 0;
  text-align: center;
  text-decoration: none;
  font: inherit;
  font-size: 0.85rem;
  font-weight: 650;
  padding: 0.75rem 0.7rem;
  border-radius: 12px;
  border: 0;
  cursor: pointer;
  box-sizing: border-box;
}
.btn.wide { grid-column: 1 / -1; }
.btn.primary { background: #0f766e; color: #fff; }
.btn.secondary {
  background: #fff;
  color: #0f766e;
  box-shadow: inset 0 0 0 1px #99f6e4;
}
.btn.quiet {
  background: #fff;
  color: #475467;
  box-shadow: inset 0 0 0 1px #d0d5dd;
}
.btn.danger {
  background: #fff;
  color: #dc2626;
  box-shadow: inset 0 0 0 1px #fecaca;
}
.sheet-overlay {
  display: none;
  position: absolute;
  inset: 0;
  z-index: 20;
  background: rgba(15, 23, 42, .35);
  padding: 18% 16px 16px;
  box-sizing: border-box;
}
.sheet-overlay.open { display: block; }
.sheet-card {
  background: #fff;
  color: #1d2939;
  border-radius: 16px;
  padding: 1.1rem;
  max-height: 80%;
  overflow: auto;
}
.sheet-card h2 { margin: 0 0 0.6rem; font-size: 1.1rem; }
.sheet-card h3 { margin: 1rem 0 0.4rem; font-size: 0.95rem; }
.sheet-card p, .sheet-card ol, .sheet-card li { color: #475467; font-size: 0.9rem; }
.sheet-card a { color: #0f766e; }
.sheet-card .step {
  display: flex;
  gap: 12px;
  margin: 0 0 10px;
  align-items: flex-start;
}
.sheet-card .num {
  flex-shrink: 0;
  width: 28px;
  height: 28px;
  border-radius: 50%;
  background: rgba(15,118,110,.2);
  color: #0f766e;
  font-weight: 700;
  display: flex;
  align-items: center;
  justify-content: center;
  font-size: 0.85rem;
}
""";

    /// <summary>
    /// Uses a single-dollar interpolated raw string, so each single brace pair is a hole; the
    /// markup here contains no literal braces to escape. The subtitle is encoded, so text such as
    /// "&lt;b&gt;" shows as written rather than as a tag. If the settingsBtn or aboutBtn ids
    /// change, the matching bindSheet calls in Script must change too, or their click handlers are
    /// silently skipped.
    /// </summary>
    public static string Bar(string subtitle) => $"""
<div class="brand-hero">
  <img src="/brand-mark.png" width="48" height="48" alt="">
  <div class="titles">
    <strong>{WebUtility.HtmlEncode(AppInfo.DisplayName)}</strong>
    <span>{WebUtility.HtmlEncode(subtitle)}</span>
  </div>
  <div class="hero-actions">
    <button type="button" class="hero-icon" id="settingsBtn" title="Save location" aria-label="Save location">
      <svg width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true"><path d="M4 6h6v5H4zM14 6h6v7h-6zM4 15h6v3H4zM14 17h6v1h-6z"/></svg>
    </button>
    <button type="button" class="hero-icon" id="aboutBtn" title="About" aria-label="About">
      <svg width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" aria-hidden="true"><circle cx="12" cy="12" r="9"/><path d="M12 11v6"/><circle cx="12" cy="8" r="0.8" fill="currentColor" stroke="none"/></svg>
    </button>
  </div>
</div>
""";

    /// <summary>
    /// Each Done button names the overlay it closes in data-close, and Script reads that attribute.
    /// An id change here must be matched both there and in the bindSheet calls. DisplayName is
    /// encoded at every use. The website and privacy links are placed into href exactly as AppInfo
    /// supplies them.
    /// </summary>
    public static string Sheets() => $"""
<div class="sheet-overlay" id="settingsSheet">
  <div class="sheet-card">
    <h2>Save location</h2>
    <p>This Cursor Simple Browser preview cannot write to iPhone Photos or Files. Use the native iPhone app for that.</p>
    <h3>On this PC</h3>
    <p><strong>Save to Downloads</strong> writes the file on Windows. Browser <strong>Download</strong> often fails in Simple Browser.</p>
    <h3>On the iPhone app</h3>
    <p>Choose Photos or Files for pictures and video, Recents or the {WebUtility.HtmlEncode(AppInfo.DisplayName)} album, Hide from Library, and a Files folder. PDFs and other documents always save to Files on the iPhone.</p>
    <button type="button" class="btn primary wide" data-close="settingsSheet" style="margin-top:12px">Done</button>
  </div>
</div>
<div class="sheet-overlay" id="aboutSheet">
  <div class="sheet-card">
    <h2>About {WebUtility.HtmlEncode(AppInfo.DisplayName)}</h2>
    <p>Drop photos, videos, PDFs, and other files on your Windows PC and open them on this iPhone. Same Wi-Fi. No cloud, no account.</p>
    <h3>How it works</h3>
    <div class="step"><span class="num">1</span><span>On Windows, drop one file or several (photos, video, PDF). A QR code appears.</span></div>
    <div class="step"><span class="num">2</span><span>Scan it once, or connect when the iPhone finds this PC on Wi-Fi. Later drops do not need a new scan, even if the address changes.</span></div>
    <div class="step"><span class="num">3</span><span>Photos go to Photos. PDFs and other files go to Files. Large videos show a progress bar.</span></div>
    <p>Choose Save location in the iPhone app for the Photos vs Files default. Documents always save to Files.</p>
    <h3>Privacy</h3>
    <p>Files stay on your LAN. {WebUtility.HtmlEncode(AppInfo.DisplayName)} does not upload to the internet, and does not create an account.</p>
    <p><a href="{AppInfo.WebsiteUrl}">Website</a> · <a href="{AppInfo.PrivacyPolicyUrl}">Privacy policy</a></p>
    <button type="button" class="btn primary wide" data-close="aboutSheet" style="margin-top:12px">Done</button>
  </div>
</div>
""";

    /// <summary>
    /// Opening a sheet first removes open from every overlay, so at most one is shown at a time. A
    /// click on the dim backdrop closes it only when the event target is the overlay itself. Clicks
    /// inside the card bubble up with the card or a child as their target, so the sheet stays open.
    /// Element lookups happen once, so overlays added to the page later get no handlers.
    /// </summary>
    public static string Script => """
<script>
  function bindSheet(btnId, sheetId) {
    const btn = document.getElementById(btnId);
    const sheet = document.getElementById(sheetId);
    if (!btn || !sheet) return;
    btn.addEventListener('click', () => {
      document.querySelectorAll('.sheet-overlay').forEach(s => s.classList.remove('open'));
      sheet.classList.add('open');
    });
  }
  bindSheet('settingsBtn', 'settingsSheet');
  bindSheet('aboutBtn', 'aboutSheet');
  document.querySelectorAll('[data-close]').forEach(b => {
    b.addEventListener('click', () => {
      const id = b.getAttribute('data-close');
      const sheet = document.getElementById(id);
      if (sheet) sheet.classList.remove('open');
    });
  });
  document.querySelectorAll('.sheet-overlay').forEach(sheet => {
    sheet.addEventListener('click', e => {
      if (e.target === sheet) sheet.classList.remove('open');
    });
  });
</script>
""";
}

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>独立的灯效编辑窗口:WebView2 承载编辑器页面,整个窗口就是编辑器画布。</summary>
internal sealed partial class LightsWebForm : Form
{
    private HiveStripRender centauriPreview;
    private HiveZone[] shownMade84Zones;
    private int[][] shownMade84Edges;
    private readonly Lights L;
    private bool ready;
    private readonly bool auraOnly;
    private bool auraView;
    private bool wantAura;
    /// <summary>
    /// Limits in milliseconds: 30 s for WebView2 to be created, 20 s for the page to report ready.
    /// </summary>
    private const int CreateTimeoutMs = 30000;
    private const int PageReadyMs = 20000;
    private int initTries;
    private int initGen;
    private bool initBusy;
    private bool initFailed;
    private string navError;
    private Panel failPanel;
    private Label failText;
    private Label failDetail;
    private const string WebView2RuntimeUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
    private const string Origin = "https://peldera.app.local/";
    public bool PlacedBySwitch;
    private const string ColorSlotsKey = "lights.colorSlots";
    /// <summary>
    /// Win32 messages sent when a move/size drag loop starts and ends.
    /// </summary>
    private const int WM_ENTERSIZEMOVE = 0x0231;
    private const int WM_EXITSIZEMOVE = 0x0232;
    private Color pageBg;
    private bool glassOn;
    private static string logo;

    /// <summary>WebView2 建不起来(缺运行时/环境异常/超时)时发出。</summary>
    public event Action Failed;
    private WebView2 web = new WebView2 { Dock = DockStyle.Fill };
    /// <summary>
    /// 40 ms gives about 25 state pushes per second while visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 40 };
    private readonly List<DateTime> webRestarts = new();
    private bool pageDark = Theme.Dark;
    private readonly Dictionary<string, string> thumbCache = new();
    private bool shownHeroAirBox;
    private readonly Dictionary<string, string> showThumbCache = new();
    private readonly Dictionary<string, string> cfxThumbCache = new();
    private int cfxVer = -1, showVer = -1, agentVer = -1;
    private int cvGeoSent = -1;
    private bool stDirty = true;
    private string tfKey = "";
    private double favCountAt = double.NegativeInfinity;
    private DSSession deviceSettings = new DSSession();

    private DriverConflict.Hit drvHit;
    /// <summary>Razer Chroma 横幅</summary>
    private RazerChroma.Banner rzBan;

    private readonly Dictionary<string, string[]> hueCache = new();
    private string stLastJson;
    private string stKey;
    private double stAt;
    private object tfObj;
    private int favCount;
    private string favCountKey;
    private bool cfxWasPlaying;
    private bool deviceSettingsConfirmed;
    private bool deviceSettingsBusy;
    private const string DeviceSettingsConfirmation = "这些设置会写进键盘存储，退出 Peldera 后仍会保留。每次操作只保存所选设置，写后读回核对；核对失败会尝试回滚。读写时灯效会短暂停顿并自动恢复。请先关闭原厂驱动。";
    private bool hoverBusy;
    private bool noKbBusy;
    private bool noKbQuitting;
    private DriverConflict.Hit noKbHit;
    private string noKbNote;
    private bool rcHooked;
    private System.Windows.Forms.Timer drvTimer;
    private bool drvBusy;
    private bool drvQuitting;
    private bool drvHelp;
    private bool sceneHooked;
    private string drvNote;
    private int groupsQueued, settingsQueued;
    private (int, string, bool)? knobRec;
    private KMCapture knobCap;
    private KMRecorder knobMac;
    private List<KMStep> knobSteps;
    private System.Windows.Forms.Timer knobRecTimer;
    private bool matrixReadTried;
    private bool canSync;
    private double canSyncAt;
    private object devs;
    private double? quietSince;
    private int ecoTick;
    private bool cvLive;
    private double fpsAt;
    private bool fpsPanel;

    /// <summary>
    /// Injected script that is safe to run more than once: a second injection only resets its
    /// cached card, bar and Razer card, then says hello again, so the host resends the scene UI
    /// instead of stacking duplicate listeners and observers.
    /// </summary>
    private const string SceneJs = """
(function () {
  if (window.__pelderaScene) { window.__pelderaScene.reset(); window.chrome.webview.postMessage({ t: 'scene', k: 'hello', v: 0 }); return; }
  const host = window.chrome && window.chrome.webview; if (!host) return;
  const send = m => host.postMessage(m);
  const css = document.createElement('style');
  css.textContent = '#sceneCard .scRow{display:flex;gap:8px;align-items:center;margin:6px 0}#sceneCard .scRow>select,#sceneCard .scFx{flex:1 1 0;min-width:0}#sceneCard .scFx{overflow:hidden;text-overflow:ellipsis}' +
    '#sceneCard .scRule{border-top:1px solid var(--line);padding-top:8px;margin-top:8px}#sceneCard input[type=time]{font:inherit;color:inherit;background:transparent;border:1px solid var(--line);border-radius:6px;padding:2px 4px}' +
    '#sceneCard .scSt{font-size:12.5px;font-weight:600;margin:8px 0 2px}#sceneCard .scSt.on{color:var(--acc)}#sceneCard .scSt.warn{color:var(--warn)}#sceneCard .scSt.idle{color:var(--sub)}' +
    '#sceneCard .scDel{margin-left:auto;background:none;border:0;color:var(--dim);cursor:pointer;font-size:15px;padding:0 4px}#sceneCard .scDel:hover{color:var(--ink)}' +
    '#drvBar{position:absolute;left:50%;bottom:12px;transform:translateX(-50%);max-width:calc(100% - 28px);display:flex;flex-wrap:wrap;gap:8px;align-items:center;z-index:5;' +
    'background:color-mix(in srgb,var(--warn) 16%,var(--card));border:1px solid color-mix(in srgb,var(--warn) 45%,transparent);border-radius:10px;padding:6px 8px 6px 12px;font-size:12.5px;color:var(--ink);box-shadow:0 6px 20px #0003}' +
    '#drvBar b{font-weight:600;flex:1 1 auto;min-width:0}#drvBar .btn{height:26px;padding:0 10px;font-size:12px}#drvBar p{flex-basis:100%;margin:2px 0 0;color:var(--sub);font-size:12px;line-height:1.5}';
  document.head.appendChild(css);
  let U = null, card = null, bar = null;
  const el = (tag, cls, txt) => { const e = document.createElement(tag); if (cls) e.className = cls; if (txt != null) e.textContent = txt; return e; };
  const hm = m => String(Math.floor(m / 60) % 24).padStart(2, '0') + ':' + String(m % 60).padStart(2, '0');
  const mins = s => { const p = (s || '0:0').split(':'); return Math.min(1439, Math.max(0, (+p[0] || 0) * 60 + (+p[1] || 0))); };
  function tg(on, fn, label) { const b = el('button', 'tg' + (on ? ' on' : '')); b.setAttribute('aria-label', label); b.onclick = () => { b.classList.toggle('on'); fn(b.classList.contains('on')); }; return b; }
  function sel(items, cur, fn, dis) { const s = el('select'); for (const it of items) { const o = el('option', null, it.title); o.value = String(it.v); if (String(it.v) === String(cur)) o.selected = true; s.appendChild(o); } s.disabled = !!dis; s.onchange = () => fn(s.value); return s; }
  function swRow(label, on, fn) { const d = el('div', 'sw'); d.appendChild(el('span', null, label)); d.appendChild(tg(on, fn, label)); return d; }
  function render() {
    if (!U) return;
    const pob = document.querySelector('.po[data-po=more] .pob'); if (!pob) return;
    if (!card || !card.isConnected) {
      card = el('section', 'card'); card.id = 'sceneCard'; card.dataset.cat = '4';     // 'More' panel category (renderMore filters by data-cat)
      const q = document.getElementById('moreQ'), on = document.querySelector('#moreCat .on');
      if (!(q && q.value.trim()) && on && on.dataset.v !== '4') card.classList.add('cf-off');
      const rotation = document.getElementById('favRotateCard');
      if (rotation && rotation.parentNode === pob) pob.insertBefore(card, rotation); else pob.append(card);
    }
    const L = U.lab, S = U.s; card.textContent = '';
    const h = el('h3'); h.innerHTML = '<svg class=\'i\'><use href=\'#i-sl\'></use></svg>'; h.appendChild(document.createTextNode(L.title));
    if (U.isNew) { const n = el('span', 'new', 'NEW'); h.appendChild(document.createTextNode(' ')); h.appendChild(n); }
    const category = el('span', 'settings-category', window.LightingSettingsPage ? document.querySelectorAll('#moreCat button')[4].textContent : ''); category.hidden = !(document.getElementById('moreQ')?.value.trim()); card.appendChild(category);
    card.appendChild(h);
    card.appendChild(el('p', 'note', L.intro));
    const lockSpecials = [{value:'',label:L.off},{value:'keep',label:L.keep}], ruleSpecials = [{value:'',label:L.noFx}];
    const targetButton = (raw,specials,key,fn,disabled) => {
      const picker = window.PelderaFxPicker;
      const b = el('button','btn scFx',picker ? picker.label(raw,specials,U.presets) : raw);
      b.type = 'button'; b.disabled = !!disabled; b.setAttribute('aria-haspopup','dialog'); b.setAttribute('aria-expanded','false');
      const generation = U;
      b.onclick = () => picker && picker.open(b,{selected:raw,specials,key,presets:U.presets},v=>{ if(U===generation && b.isConnected)fn(v); });
      return b;
    };
    card.appendChild(swRow(L.lockL, S.lockOn, v => send({ t: 'scene', k: 'lockOn', v })));
    let r = el('div', 'scRow'); r.appendChild(targetButton(S.lockFx,lockSpecials,'scene.lock',v => send({ t: 'scene', k: 'lockFx', v }),!S.lockOn)); card.appendChild(r);
    // 11-24 keep pushing while locked / screensaver (own row + hint; plain setting, no Pro gate)
    card.appendChild(swRow(L.keepL, S.lockKeep, v => send({ t: 'scene', k: 'lockKeep', v })));
    card.appendChild(el('p', 'note', L.keepNote));
    card.appendChild(swRow(L.batL, S.batOn, v => send({ t: 'scene', k: 'batOn', v })));
    r = el('div', 'scRow');
    r.appendChild(sel(U.fps, S.batFps, v => send({ t: 'scene', k: 'batFps', v: +v }), !S.batOn));
    r.appendChild(sel(U.br, S.batBright, v => send({ t: 'scene', k: 'batBright', v: +v }), !S.batOn));
    card.appendChild(r);
    if (!S.hasBat) card.appendChild(el('p', 'note', L.noBat));
    const rules = S.rules.map(x => Object.assign({}, x));
    const save = () => send({ t: 'scene', k: 'rules', v: rules });
    const hd = el('div', 'sw'); hd.appendChild(el('span', null, L.schedL));
    const add = el('button', 'btn', L.add); add.style.height = '28px'; add.style.padding = '0 12px'; add.disabled = rules.length >= S.max;
    add.onclick = () => { rules.push({ on: true, from: 1380, to: 420, fx: '', bright: 0.3 }); save(); };
    hd.appendChild(add); card.appendChild(hd);
    if (!rules.length) card.appendChild(el('p', 'note', L.empty));
    rules.forEach((x, i) => {
      const box = el('div', 'scRule');
      const a = el('div', 'scRow');
      const t1 = el('input'); t1.type = 'time'; t1.value = hm(x.from); t1.onchange = () => { x.from = mins(t1.value); save(); };
      const t2 = el('input'); t2.type = 'time'; t2.value = hm(x.to); t2.onchange = () => { x.to = mins(t2.value); save(); };
      const sw = tg(x.on, v => { x.on = v; save(); }, L.every); sw.classList.add('sm');
      const del = el('button', 'scDel', '×'); del.title = L.del; del.setAttribute('aria-label', L.del); del.onclick = () => { rules.splice(i, 1); save(); };
      a.append(sw, el('span', null, L.every), t1, el('span', null, '–'), t2, del); box.appendChild(a);
      const b = el('div', 'scRow');
      b.appendChild(targetButton(x.fx,ruleSpecials,'scene.schedule.'+i,v => { x.fx = v; save(); }));
      b.appendChild(sel(U.br, x.bright, v => { x.bright = +v; save(); }));
      box.appendChild(b); card.appendChild(box);
    });
    card.appendChild(el('div', 'scSt ' + U.statusKind, U.status));
    card.appendChild(el('p', 'note', L.note));
    renderRz(pob, card);
    pob.dispatchEvent(new Event('settingsvisibility', { bubbles: true }));
  }
  // 12-02 Razer Chroma auto-pause toggle: own card right after the scene card, same 'linkage' category
  let rzCard = null;
  function renderRz(pob, after) {
    const R = U.rz;
    if (!R || !R.show) { if (rzCard) { rzCard.remove(); rzCard = null; } return; }
    if (!rzCard || !rzCard.isConnected) {
      rzCard = el('section', 'card'); rzCard.id = 'rzChromaCard'; rzCard.dataset.cat = '4';
      if (after.classList.contains('cf-off')) rzCard.classList.add('cf-off');
      after.after(rzCard);
    }
    rzCard.textContent = '';
    const h = el('h3'); h.innerHTML = '<svg class=\'i\'><use href=\'#i-sl\'></use></svg>'; h.appendChild(document.createTextNode(R.title)); rzCard.appendChild(h);
    rzCard.appendChild(swRow(R.label, R.on, v => send({ t: 'scene', k: 'rzAuto', v })));
    rzCard.appendChild(el('p', 'note', R.note));
    if (R.status) rzCard.appendChild(el('div', 'scSt idle', R.status));
  }
  function banner(m) {
    const kb = document.getElementById('banner'); const wrap = kb && kb.parentNode; if (!wrap) return;
    if (!m.show) { if (bar) bar.hidden = true; return; }
    if (!bar || !bar.isConnected) { bar = el('div'); bar.id = 'drvBar'; bar.setAttribute('role', 'status'); if (getComputedStyle(wrap).position === 'static') wrap.style.position = 'relative'; wrap.appendChild(bar); }
    bar.textContent = ''; bar.hidden = false; bar.title = m.tip || '';
    bar.appendChild(el('b', null, '⚠ ' + m.text));
    if (m.quit) { const q = el('button', 'btn', m.quit); q.disabled = !!m.busy; q.onclick = () => send({ t: 'drv', a: 'quit' }); bar.appendChild(q); }
    if (m.help) { const hb = el('button', 'btn', m.help); hb.onclick = () => send({ t: 'drv', a: 'help' }); bar.appendChild(hb); }
    const ig = el('button', 'btn', m.ignore); ig.onclick = () => send({ t: 'drv', a: 'ignore' }); bar.appendChild(ig);
    if (m.helpText) bar.appendChild(el('p', null, m.helpText));
  }
  host.addEventListener('message', e => { const m = e.data; if (!m) return; if (m.t === 'sceneThumb') { window.PelderaFxPicker?.thumbnail(m); return; } if (m.t === 'sceneUi') { U = m; render(); } else if (m.t === 'drvBanner') banner(m); });
  // re-add the card if the More panel gets rebuilt
  new MutationObserver(() => { if (U && card && !card.isConnected) render(); }).observe(document.body, { childList: true, subtree: true });
  window.__pelderaScene = { reset() { card = null; if (rzCard) rzCard.remove(); rzCard = null; if (bar) bar.remove(); bar = null; } };
  send({ t: 'scene', k: 'hello', v: 0 });
})();
""";

    public LightsWebForm(Lights lights, bool auraOnly = false)
    {
        L = lights;
        this.auraOnly = auraOnly;
        auraView = auraOnly;
        Text = L10n.L("Peldera 灯效") + " · " + L10n.Device(lights.Title);
        Icon = Program.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(1360, 860);
        MinimumSize = new Size(760, 560);
        // 位置优先用上次记下的(见 Load)
        StartPosition = FormStartPosition.CenterScreen;
        // The WebView2 background matches the form so no contrasting colour flashes before the
        // page paints.
        BackColor = Theme.Dark ? Color.FromArgb(0x12, 0x13, 0x18) : Color.FromArgb(0xf3, 0xf4, 0xf6);
        web.DefaultBackgroundColor = BackColor;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Controls.Add(web);
        Theme.Apply(this);

        timer.Tick += (_, _) => { var sw = KMPerf.Stamp(); try { SendState(); } catch (Exception ex) { CrashGuard.Report("灯效窗口刷新状态出错(接着跑)", ex, false); } KMPerf.UiOp("灯效窗口·刷新状态", sw); };
        // Only a user close is turned into a hide. Any other close reason, such as app exit or
        // Windows shutdown, falls through and really closes the form.
        FormClosing += (_, e) =>
        {
            UiLog($"窗口关闭请求:{e.CloseReason} · {L.Id} · {WindowState} {Bounds}" + (e.CloseReason == CloseReason.UserClosing ? "(只藏起来)" : "(真关)"));
            // 用户点关闭只是藏起来
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // Bounds are saved before Hide so the stored rectangle is the one last seen on
                // screen.
                WinLook.SaveBounds(this);
                Hide();
                // While hidden, the 40 ms state push stops. Whatever shows the window again has to
                // restart the timer.
                timer.Stop();
            }
        };
        VisibleChanged += (_, _) => UiLog($"窗口{(Visible ? "显示" : "隐藏")}:{L.Id} · {WindowState} {Bounds} · 屏幕 {(Visible ? SafeScreen() : "-")}");
        // 藏起来的时候停掉旋钮录制
        VisibleChanged += (_, _) => { if (!Visible && knobRec.HasValue) KnobRecEnd("窗口关了"); };
        // 藏起来的时候停掉白平衡测试
        VisibleChanged += (_, _) => { if (!Visible) WhiteBalance.Test(L.P, false, 0); };
        Account.Changed += AccountChanged;
        // Account.Changed is unhooked on dispose so the event no longer reaches a disposed form.
        Disposed += (_, _) => Account.Changed -= AccountChanged;

        Pro.Changed += QueueGroups;
        L.Changed += QueueGroups;
        KeymapPeldera.Changed += l => { if (ReferenceEquals(l, L)) UiSafe.Post(this, SendSettings); };
        // A saturation change raised by this form is skipped so it isn't echoed back into its own
        // settings.
        LightPlayer.SaturationChanged += src => { if (src != this) QueueSettings(); };
        L.LookChanged += QueueSettings;
        HandleCreated += (_, _) =>
        {
            // A recreated handle starts with empty groups/settings queues, so no stale queue count
            // is carried over.
            groupsQueued = settingsQueued = 0;
        };
        if (L.Id == "k99wired")
        {
            K99SideCtl.Changed += () => UiSafe.Post(this, () => { if (Visible) SendK99Side(); });
        }
        if (L.Id == "gk104pro")
        {
            KeymapEngine.Shared.KnobsChanged += () => UiSafe.Post(this, SendKnobs);
            Pro.Changed += () => UiSafe.Post(this, SendKnobs);
        }
        if (L.Board.Mono) MonoLight.Updated += () => UiSafe.Post(this, SendGroups);
        // Hidden windows ignore trial end. ClaimTrialAlert gates the lock prompt, so a window only
        // shows it when the claim returns true.
        L.TrialEnded += () =>
        {
            if (!Visible) return;
            SendGroups(); SendSettings();
            if (Lights.ClaimTrialAlert()) SendLocked();
        };
        if (Box63Matrix.Ids.Contains(L.Id))
        {
            Box63PresetCtl.Changed += tag =>
            {
                if (tag == L.Id) UiSafe.Post(this, SendSettings);
            };
            VisibleChanged += (_, _) => { if (Visible) MatrixReadOnce(); };
        }
        // 外观(主题/透明效果/Pro)变了重新套一遍
        Action lookChanged = () => UiSafe.Post(this, ApplyLook);
        WinLook.Changed += lookChanged;
        Pro.Changed += lookChanged;
        WinLook.WatchSystemTransparency();
        Disposed += (_, _) => { WinLook.Changed -= lookChanged; Pro.Changed -= lookChanged; };
        // Caption, corner, backdrop and TopMost all act on the native window, so they are applied
        // each time a handle exists, including after a handle is recreated.
        HandleCreated += (_, _) => { WinLook.HideCaptionText(this); WinLook.ApplyCorner(this, RimColor); WinLook.ApplyBackdrop(this, pageDark); WinLook.ApplyCaption(this, BackColor); TopMost = WinLook.TopMost; };
        ResizeEnd += (_, _) => WinLook.SaveBounds(this);
        var winState = WindowState;
        // Only WindowState transitions (normal/minimized/maximized) are saved here. Drag resizes
        // are saved once by ResizeEnd rather than on every Resize.
        Resize += (_, _) => { if (WindowState != winState) { winState = WindowState; WinLook.SaveBounds(this); } };
        FormClosing += (_, _) => WinLook.SaveBounds(this);
        Load += async (_, _) =>
        {
            // A caller that set StartPosition to Manual has already placed the window, so saved
            // bounds must not override that placement.
            bool restored = StartPosition != FormStartPosition.Manual && WinLook.RestoreBounds(this);
            // 没恢复到记下的位置且比工作区大:缩到 92% 并居中
            var wa = Screen.FromControl(this).WorkingArea;
            if (!restored && (Width > wa.Width || Height > wa.Height))
            {
                // Example: a 1920×1040 work area and a window scaled to 2720×1720 give w =
                // min(2720, 1766) = 1766 and h = min(1720, 956) = 956, centred at X + 77, Y + 42.
                // Integer division truncates 1766.4 and 956.8.
                int w = Math.Min(Width, wa.Width * 92 / 100), h = Math.Min(Height, wa.Height * 92 / 100);
                Bounds = new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
            }
            // The editor starts only after the final bounds are set, so the page is laid out at
            // its real size.
            await Init();
        };
    }

    private void OpenAgentFx(string initial = null)
    {
        // Replaced on every open, so notices go to the form that opened the dialog last.
        // BeginInvoke moves the message onto the UI thread, and nothing is posted once the form is
        // disposed.
        AgentScripts.OnNotice = message =>
        {
            if (!IsDisposed) BeginInvoke(new Action(() => ShowMsg(AgentFxNotice.Text(message), true, null)));
        };
        AgentFxDialog.Open(this, L.Keys, () => { SendGroups(); SendSettings(); }, initial, null, L.Board);
    }

    /// <summary>
    /// Runs one action from the page on a saved custom effect. An unknown id is ignored. An unknown
    /// op changes nothing but still refreshes the page lists.
    /// </summary>
    private void AgentFxAction(JsonElement message)
    {
        string id = message.GetProperty("id").GetString();
        string op = message.GetProperty("op").GetString();
        var entry = AgentFxStore.Get(id);
        if (entry == null) return;
        try
        {
            switch (op)
            {
                case "palette":
                {
                    string palette = message.GetProperty("palette").GetString();
                    // A palette is stored only if this effect uses palettes and the id exists in
                    // the runtime palette table. Otherwise nothing is saved, but the page is still
                    // refreshed.
                    if (!AgentFxOptions.UsesPalette(entry.Fx) || !FxRuntime.Table["palettes"].AsArray().Any(p => (string)p?["id"] == palette)) break;
                    // The stored effect is cloned so the entry itself is not changed unless Save
                    // goes through.
                    var fx = entry.Fx.DeepClone().AsObject();
                    fx["x-palette"] = palette;
                    AgentFxStore.Save(fx, entry.Id);
                    AgentScripts.Reset(null, entry.Id);
                    break;
                }
                case "params":
                {
                    var edited = AgentFxOptions.Edit(this, entry.Fx);
                    // Null means the parameter dialog was cancelled, so nothing is saved.
                    if (edited == null) break;
                    AgentFxStore.Save(edited, entry.Id);
                    AgentScripts.Reset(null, entry.Id);
                    break;
                }
                case "share":
                    Clipboard.SetText(AgentFxStore.Share(entry));
                    break;
                case "edit":
                    AgentFxDialog.Open(this, L.Keys, () => { SendGroups(); SendSettings(); }, ShareCore.Canonical(entry.Fx), entry.Id, L.Board);
                    break;
                case "export":
                {
                    using var dlg = new SaveFileDialog
                    {
                        FileName = entry.Name + ".lumofx",
                        Filter = "Peldera FX (*.lumofx)|*.lumofx|JSON (*.json)|*.json",
                    };
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        File.WriteAllText(dlg.FileName, ShareCore.Canonical(entry.Fx), new UTF8Encoding(false));
                    break;
                }
                case "rename":
                {
                    using var dlg = new Form
                    {
                        Text = AgentFxText.Text("重命名"),
                        Width = 380,
                        Height = 150,
                        StartPosition = FormStartPosition.CenterParent,
                    };
                    var nameBox = new TextBox { Text = entry.Name, Dock = DockStyle.Top };
                    var okBtn = new Button { Text = AgentFxText.Text("确认保存"), Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                    dlg.Controls.Add(nameBox);
                    dlg.Controls.Add(okBtn);
                    dlg.AcceptButton = okBtn;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // The rename works on a clone, like palette, so the entry only changes
                        // through Save.
                        var fx = entry.Fx.DeepClone().AsObject();
                        fx["meta"]["name"] = nameBox.Text;
                        AgentFxStore.Save(fx, entry.Id);
                    }
                    break;
                }
                case "delete":
                    AgentFxStore.Remove(entry);
                    break;
            }
            // Every op refreshes both lists afterwards, including cancelled dialogs and deletes,
            // so the page never shows a removed or stale entry.
            SendGroups();
            SendSettings();
        }
        catch (Exception ex)
        {
            // Any failure (store, clipboard, file write) is shown to the user instead of escaping
            // the message handler.
            ShowMsg(ex.Message, true, null);
        }
    }

    /// <summary>
    /// Builds the frame the page previews. Null or empty input gives an empty array. Boards other
    /// than centauri80, Made68 V2 and Made84 V2 get the frame back unchanged.
    /// </summary>
    private byte[] PreviewFrame(byte[] frame)
    {
        if (frame == null || frame.Length == 0) return Array.Empty<byte>();
        bool made68 = L.Id == Made68V2.Board.Id;
        bool made84 = L.Id == BrabenorMade84V2.Board.Id;
        if (L.Id != "centauri80" && !made68 && !made84) return frame;
        if (made84)
        {
            // 预览帧比键帧长:前段换成当前键帧,后面沿用播放器给的那份
            var full = L.Player.HiveInner?.Made84PreviewFrame;
            // If there is no player preview frame, or it is not longer than the key frame, the key
            // frame is used as it is.
            if (full == null || full.Length <= frame.Length) return frame;
            // The player's array is cloned so it is never overwritten. Example: a 300-byte key
            // frame over a 400-byte preview gives bytes 0–299 from the key frame and 300–399 from
            // the player.
            var merged = (byte[])full.Clone();
            Buffer.BlockCopy(frame, 0, merged, 0, frame.Length);
            return merged;
        }
        var zones = made68 ? Made68V2.Zones : Centauri80.Zones;
        // No zones means nothing to compose, so the raw frame is previewed.
        if (zones.Length == 0) return frame;
        var map = made68 ? Made68V2.Map : Centauri80.Map;
        // Created once per form. L is readonly, so the board and its zones cannot change after the
        // first call.
        centauriPreview ??= new HiveStripRender(zones, L.P) { KeyLeds = map.Item2 };
        var composed = Centauri80Link.Compose(frame, map.Item2, made68 ? Made68V2.SendLeds : Centauri80.SendLeds, map.Item3, made68 ? Made68V2.Blend : Centauri80.Blend);
        // The composed frame drives the strip renderer at brightness factor 1, and the same
        // composed bytes go to the page.
        centauriPreview.Apply(composed, Now.Seconds, 1d);
        return composed;
    }
}

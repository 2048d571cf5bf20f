using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DeviceBattery;

/// <summary>改键这一页(WebView2 里的 Peldera 窗口)上的按键:页面侧挂脚本回报,窗口侧挂控件的
/// KeyDown/KeyUp。放行 / 吞掉 / 记录都在引擎里定,这边只搬消息。</summary>
internal static class KeymapPage
{
    public static long Forwarded;
    public static long HostGrabbed;

    /// <summary>
    /// Injected into every document, and __pelderaKm keeps it to one copy per document. Listeners run
    /// in the capture phase and ignore untrusted input, composing input and input during recording.
    /// Codes Peldera will synthesize are queued for 1500 ms, and each queued entry lets one matching
    /// event pass without being forwarded. Releasing the layer key with no Fn key used expects the
    /// layer code twice, unless layerMod is set. The fn table applies only while the layer key is
    /// held, and base only while it is not.
    /// </summary>
    const string Script = """
(() => {
  const host = window.chrome && window.chrome.webview; if (!host || window.__pelderaKm) return; window.__pelderaKm = 1;
  let T = { on: false };
  const exp = new Map();                 // code → [到期时间…]:Peldera 会合成回来的键
  const expect = codes => { const t = performance.now() + 1500; for (const c of codes || []) { if (!exp.has(c)) exp.set(c, []); exp.get(c).push(t); } };
  const echo = code => { const l = exp.get(code); if (!l) return false; const now = performance.now(); while (l.length && l[0] < now) l.shift(); if (!l.length) { exp.delete(code); return false; } l.shift(); return true; };
  let layerDown = false, layerUsed = false;
  host.addEventListener("message", e => { const m = e.data; if (m && m.t === "kmTable") { T = m; if (!T.on) layerDown = false; } });
  const fwd = (e, down) => { e.preventDefault(); e.stopImmediatePropagation(); host.postMessage({ t: "kmKey", code: e.code, down, rep: !!e.repeat }); };
  function on(e, down) {
    if (!T.on || T.rec || !e.isTrusted || e.isComposing || !e.code) return;
    if (echo(e.code)) return;                                  // Peldera 合成回来的:照常放行
    if (T.layer && e.code === T.layer) {
      fwd(e, down);
      if (down && !e.repeat) { layerDown = true; layerUsed = false; }
      if (!down) { if (layerDown && !layerUsed && !T.layerMod) expect([T.layer, T.layer]); layerDown = false; }
      return;
    }
    const f = layerDown && T.fn && T.fn[e.code];
    if (f) { layerUsed = true; expect(down ? f.d : f.u); fwd(e, down); return; }
    if (layerDown && down) layerUsed = true;                   // 层里没设置的键:当打字,直接放行
    const b = !layerDown && T.base && T.base[e.code];
    if (b) { expect(down ? b.d : b.u); fwd(e, down); }
  }
  addEventListener("keydown", e => on(e, true), true);
  addEventListener("keyup", e => on(e, false), true);
  host.postMessage({ t: "kmReady" });
})();
""";

    static readonly List<CoreWebView2> cores = new();
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    /// <summary>
    /// Keeps KeyDown/KeyUp from being subscribed twice on one control.
    /// </summary>
    static readonly HashSet<WebView2> accelHooked = [];
    // 窗口侧吞掉过的键;页面报修饰键松开时清空
    static readonly HashSet<int> grabbed = [];

    /// <summary>在打开的窗口里找到挂着这个 core 的 WebView2 控件,给它挂上 KeyDown/KeyUp
    /// (每个控件只挂一次);找不到就是 false。</summary>
    static bool HookAccel(CoreWebView2 core)
    {
        foreach (Form w in Application.OpenForms)
            foreach (var v in Find(w))
            {
                if (v.CoreWebView2 != core) continue;
                if (accelHooked.Add(v))
                {
                    v.KeyDown += (_, e) => OnAccel(e, true);
                    v.KeyUp += (_, e) => OnAccel(e, false);
                    v.Disposed += (_, _) => accelHooked.Remove(v);
                }
                // Also true when the control was already hooked.
                return true;
            }
        return false;
    }
    static IEnumerable<WebView2> Find(Control c)
    {
        foreach (Control x in c.Controls)
        {
            if (x is WebView2 v) yield return v;
            foreach (var w in Find(x)) yield return w;
        }
    }

    /// <summary>窗口侧收到的键:由 KMPageAccel.Grab 定吞不吞,吞了就转给引擎。</summary>
    static void OnAccel(KeyEventArgs e, bool down)
    {
        try
        {
            var en = KeymapEngine.Shared;
            var key = KMKeys.FromHook((int)e.KeyCode, 0, false);
            // Modifiers are left to the page script; only other keys are judged here.
            if (key == 0 || KMKeys.IsModifier(key)) return;
            int lay = 0; ICollection<int>? backed = null;
            // While capturing, lay stays 0 and backed stays null.
            if (!en.Capturing) { var plan = en.PlanNow; var p = plan.For(plan.NeedDevice ? en.ActiveVp : null);
                if (p != null && p.Layer != 0) { lay = p.Layer; backed = plan.Fn.TryGetValue(p.Id, out var m) ? m.Keys : null; } }
            int lv = KMPageAccel.LayerVk(lay);
            // The high bit of GetAsyncKeyState is set while the key is down.
            bool pre = lv != 0 && (GetAsyncKeyState(lv) & 0x8000) != 0;   // 层键此刻是不是按着
            if (!KMPageAccel.Grab(lay, pre, backed, key, down, grabbed, out var rep)) return;
            // SuppressKeyPress also stops the KeyPress that would follow.
            e.Handled = true; e.SuppressKeyPress = true; HostGrabbed++;
            // The final true marks a window-side key; the page path passes false.
            en.PageKey(key, down, rep, true);
        }
        catch { }
    }

    public static async Task Attach(CoreWebView2 core)
    {
        try
        {
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Script);
            // The control may not be found before the first navigation, so the lookup is retried
            // once when that navigation completes.
            if (!HookAccel(core))
            {
                // 只跑一次:跑完就摘掉
                EventHandler<CoreWebView2NavigationCompletedEventArgs>? once = null;
                once = (_, _) =>
                {
                    core.NavigationCompleted -= once;
                    if (!HookAccel(core))
                        KeymapEngine.Log("页面接手改键:没找到 WebView2 控件,Peldera 窗口里 Alt+键 的 Fn 层截不住");
                };
                core.NavigationCompleted += once;
            }
            core.WebMessageReceived += (_, e) =>
            {
                try
                {
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var r = doc.RootElement;
                    if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("t", out var t)) return;
                    switch (t.GetString())
                    {
                        case "kmKey":
                            var k = KMKeys.FromCode(r.GetProperty("code").GetString());
                            if (k == 0) return;
                            Forwarded++;
                            // A modifier release reported by the page ends the chord, so the keys
                            // grabbed on the window side are forgotten.
                            if (!r.GetProperty("down").GetBoolean() && KMKeys.IsModifier(k)) grabbed.Clear();
                            KeymapEngine.Shared.PageKey(k, r.GetProperty("down").GetBoolean(),
                                r.TryGetProperty("rep", out var rp) && rp.GetBoolean(), false);
                            break;
                        // A freshly loaded page asks for the table, and its script keeps T.on
                        // false until it arrives.
                        case "kmReady": Push(core); break;
                    }
                }
                catch { }
            };
            // Registered only after every step above has succeeded.
            cores.Add(core);
        }
        catch (Exception ex) { KeymapEngine.Log("页面接手改键的脚本装不上:" + ex.Message); }
    }

    /// <summary>
    /// Copied first because Push can remove entries from cores.
    /// </summary>
    public static void PushAll() { foreach (var c in cores.ToList()) Push(c); }

    static void Push(CoreWebView2 c)
    {
        try { c.PostWebMessageAsJson(Table()); }
        catch { cores.Remove(c); }   // 窗口关了就掉出去
    }

    static string Table()
    {
        var en = KeymapEngine.Shared;
        var plan = en.PlanNow;
        var p = plan.For(plan.NeedDevice ? en.ActiveVp : null);
        // While capturing, on is false and rec is true, so the page forwards nothing.
        var d = new Dictionary<string, object?> { ["t"] = "kmTable", ["on"] = p != null && !en.Capturing,
            ["rec"] = en.Capturing };
        if (p != null)
        {
            d["layer"] = p.Layer != 0 ? KMKeys.Code(p.Layer) : null;
            // layerMod tells the page not to expect the layer key echoed back after a tap.
            d["layerMod"] = p.Layer != 0 && !KMPageAccel.TapResend(p.Layer);
            d["base"] = Map(p.Base);
            d["fn"] = p.Layer != 0 && plan.Fn.TryGetValue(p.Id, out var f) ? Map(f) : new Dictionary<string, object?>();
        }
        return JsonSerializer.Serialize(d);
    }

    static Dictionary<string, object?> Map(Dictionary<int, KMAction> m)
    {
        var d = new Dictionary<string, object?>();
        foreach (var (u, a) in m)
        {
            // Usages with no browser code cannot be matched in the page, so they are left out.
            if (KMKeys.Code(u) is not { } c) continue;
            var (dn, up) = Echo(a);
            d[c] = new { d = dn, u = up };
        }
        return d;
    }

    /// <summary>一个动作执行时 Peldera 会合成回页面的按键(浏览器 .code):按下那一份、松开那一份。
    /// 页面拿它认出回声、照常放行。</summary>
    public static (List<string> down, List<string> up) Echo(KMAction a)
    {
        var d = new List<string>(); var u = new List<string>();
        switch (a.Type)
        {
            case "key":
                if (a.Usage is not { } k) break;
                Add(d, k); Add(u, k);
                break;
            case "combo":
                if (a.Usage is not { } base1) break;
                var ms = (a.Mods ?? new()).Select(KMMods.Usage).Where(static x => x != 0).ToList();
                foreach (var x in ms) Add(d, x);
                Add(d, base1);                                     // 都压下时末键才送
                Add(u, base1);                                     // 松开:先松主键,再松修饰键
                foreach (var x in ms) Add(u, x);
                break;
            // A macro adds codes only to the down list; its up list stays empty.
            case "macro":
                if (a.Steps is not { Count: > 0 } st) break;
                var ev = KMMacro.Expand(st, a.Interval ?? 10);
                // 重复几遍就给几遍的码,总数封顶约 400
                var n = KMRepeat.TimesOf(a.Repeat) is var rep && rep > 0 ? Math.Min(rep, Math.Max(1, 400 / Math.Max(1, ev.Count))) : 1;
                // With 50 expanded events and Repeat 20, n = min(20, 400 / 50) = 8, giving 400
                // codes. A Repeat of 0 or less counts as one pass.
                for (var i = 0; i < n; i++) foreach (var e in ev) Add(d, e.Usage);
                break;
        }
        return (d, u);
    }
    internal static void Add(List<string> l, int u) { if (KMKeys.Code(u) is { } c) l.Add(c); }
}

/// <summary>KEYVERSE INFI100 键盘:键位图、识别方式和连接。</summary>
internal static class KeyverseInfi100
{
    public const string Id = "keyverse-infi100";
    public static readonly KeySlot[] Keys = UnitMap.Load("keyverse_infi100_map.json").Item1;

    // 有线和 2.4G 接收器两种名字都算这把键盘
    public static bool Reserved(string name) => HidName.Same(name, "INFI100") || HidName.Same(name, "2.4G Wireless Keyboard");
    public static readonly Board Board = new()
    {
        Id = Id,
        Title = "KEYVERSE INFI100",
        P = $"lights.{Id}.",
        DeviceTag = "VID_05AC&PID_024F",
        Keys = Keys,
        Leds = 128,
        InputProduct = n => HidName.Same(n, "INFI100"),
        Present = () => Find() != null,
        MakeLink = () => new F98WiredLink(Find, Keys, Id, 8, true, true, false, false, 8, true, 0d, 40d, false, false, false, null)
    };

    /// <summary>
    /// Only an interface whose product name matches and that has a 65-byte feature report with ID 0
    /// is used.
    /// </summary>
    static HidSharp.HidDevice? Find() => HidFind.Find(0x05AC, 0x024F, 0xFF130001u, where: d => HidName.Same(d.GetProductName(), "INFI100")
        && d.GetReportDescriptor().FeatureReports.Any(r => r.ReportID == 0 && r.Length == 65));
}

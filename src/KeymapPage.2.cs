/*
 * Injects a script into each WebView2 page that intercepts the keys remapped in the current plan
 * and forwards them to KeymapEngine, while letting through the keys the engine synthesizes back.
 * Attach installs the script and the message handler, then records the core. The page posts
 * kmReady once its listeners are set, and the host answers with a kmTable JSON built from the
 * current plan. PushAll resends that table to every recorded core, and a core whose post throws is
 * removed. Echo tells the script which codes each action will produce, so the script does not
 * capture the engine's own output.
 */
namespace DeviceBattery;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

// 网页里改过的键由页面脚本截下、转给改键引擎;Peldera 合成回来的键照常放行
internal static class KeymapPage
{
    static readonly List<CoreWebView2> cores = [];
    // 页面收到的按键(诊断用:知道页面有没有真的收到、转发了几个)
    public static long Forwarded;
    public static async System.Threading.Tasks.Task Attach(CoreWebView2 core)
    {
        try
        {
            // The script has to run at document creation so its capture-phase listeners are
            // registered before the page's own scripts.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Script);
            core.WebMessageReceived += (_, e) =>
            {
                try
                {
                    // Malformed messages fall into the empty catch; messages without a "t"
                    // property are ignored.
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var m = doc.RootElement;
                    if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("t", out var t)) return;
                    switch (t.GetString())
                    {
                        case "kmKey":
                            var u = KMKeys.FromCode(m.GetProperty("code").GetString());
                            // Codes that FromCode maps to 0 are neither counted nor forwarded.
                            if (u == 0) return;
                            Forwarded++;
                            KeymapEngine.Shared.PageKey(u, m.GetProperty("down").GetBoolean(),
                                m.TryGetProperty("rep", out var r) && r.GetBoolean());
                            break;
                        // The script posts kmReady at the end of its setup, so each new document
                        // gets the current table.
                        case "kmReady": Push(core); break;
                    }
                }
                catch { }
            };
            // A core is recorded only after both registrations succeed; a failure is logged and
            // the core is not recorded.
            cores.Add(core);
        }
        catch (System.Exception ex) { KeymapEngine.Log("页面接手改键的脚本装不上:" + ex.Message); }
    }
    // 改配置 / 施加 / 停止之后,把当前页面这份表重新推一遍
    public static void PushAll() { foreach (var c in cores.ToList()) Push(c); }
    static void Push(CoreWebView2 c) { try { c.PostWebMessageAsJson(Table()); } catch { cores.Remove(c); } }
    static string Table()
    {
        var e = KeymapEngine.Shared;
        var plan = e.PlanNow;
        // FN 只给当前这台键盘的页面用:按键是设备相关的东西,别的键盘上不能掺进来
        var p = plan.For(plan.NeedDevice ? e.ActiveVp : null);
        var dict = new Dictionary<string, object?>
        {
            ["t"] = "kmTable",
            ["on"] = p != null && !e.Capturing,
            ["rec"] = e.Capturing,
        };
        if (p != null)
        {
            dict["layer"] = p.Layer != 0 ? KMKeys.Code(p.Layer) : null;
            dict["base"] = Map(p.Base);
            // The Fn map is sent only when there is a layer key and the plan holds an Fn table for
            // this id; otherwise it is an empty object.
            dict["fn"] = p.Layer != 0 && plan.Fn.TryGetValue(p.Id, out var fn) ? Map(fn) : new Dictionary<string, object?>();
        }
        return JsonSerializer.Serialize(dict);
    }

    // 每个改过的键:按下、松开时各会合成回来哪些键
    static Dictionary<string, object?> Map(Dictionary<int, KMAction> m)
    {
        var d = new Dictionary<string, object?>();
        foreach (var (u, a) in m)
        {
            var name = KMKeys.Code(u);
            // Usages with no page code are left out, so the page never intercepts them.
            if (name == null) continue;
            var (en, up) = Echo(a);
            d[name] = new { d = en, u = up };
        }
        return d;
    }
    // 这个动作会合成回来哪些键(down / up 两张表)
    public static (List<string> en, List<string> up) Echo(KMAction a)
    {
        // Each listed code lets one matching page key event through as Peldera's own output, for up
        // to 1.5 seconds.
        var en = new List<string>(); var up = new List<string>();
        switch (a.Type)
        {
            case "key":
                // A plain key echoes the same code on press and on release.
                if (a.Usage is {} su) { AddCode(en, su); AddCode(up, su); }
                break;
            case "combo":
                if (a.Usage is not {} usb) break;
                var mds = (a.Mods ?? []).Select(KMMods.Usage).Where(x => x != 0).ToList();
                // Press echoes the modifiers and then the key; release echoes the key and then the
                // modifiers.
                foreach (var x in mds) AddCode(en, x);
                AddCode(en, usb);
                AddCode(up, usb);
                foreach (var x in mds) AddCode(up, x);
                break;
            case "macro" when a.Steps is { Count: > 0 }:
                var ev = KMMacro.Expand(a.Steps, a.Interval ?? 10);
                // 重复几次就算几遍,合起来最多算 400 个键
                var n = System.Math.Min(KMRepeat.TimesOf(a.Repeat) is > 0 and var t ? t : 1,
                                       System.Math.Max(1, 400 / System.Math.Max(1, ev.Count)));
                for (var i = 0; i < n; i++) foreach (var e2 in ev) AddCode(en, e2.Usage);
                break;
        }
        return (en, up);
    }
    internal static void AddCode(List<string> l, int u) { var c = KMKeys.Code(u); if (c != null) l.Add(c); }
    // 脚本:在页面里截下改过的键转给软件,其它键照旧从网页自己的脚本走。
    // 监听必须挂在文档最先建起来那一刻。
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
          if (!down) { if (layerDown && !layerUsed) expect([T.layer, T.layer]); layerDown = false; }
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
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

// Window open animation, played as a Web Animation on the WebView2 page: the window is cloaked
// while the animation is armed paused at frame 0, then the cloak is released and the animation plays.
static class WinAnim {
    static readonly Dictionary<string, int> BaseMs = new() { ["fade"] = 160, ["zoom"] = 200, ["slide"] = 220, ["pop"] = 250, ["expand"] = 250 };

    // Document start script: installs __pelderaWinOpen(o) = play the page-open animation; returns 0
    // when there is no body or no options, or when the animation can't be started
    const string Js = "(()=>{const W=window;if(W.__pelderaWinOpen)return;\n" +
        "W.__pelderaWinOpen=function(o){try{const b=document.body;if(!b||!o)return 0;\n" +
        "if(W.__pelderaWA){try{W.__pelderaWA.cancel()}catch(e){}}\n" +
        "const ms=Math.max(60,Math.min(600,+o.ms||200)),fx=o.fx||'zoom';let k,e='cubic-bezier(.2,.8,.2,1)';\n" +
        "if(fx==='fade')k=[{opacity:0},{opacity:1}];\n" +
        "else if(fx==='slide')k=[{opacity:0,transform:'translateY(28px)'},{opacity:1,transform:'none'}];\n" +
        "else if(fx==='pop'){k=[{opacity:0,transform:'scale(.86)'},{opacity:1,transform:'scale(1.02)',offset:.62},{opacity:1,transform:'none'}];e='cubic-bezier(.3,.7,.4,1)';}\n" +
        "else if(fx==='expand'){k=[{opacity:0,transform:'scale(.35)'},{opacity:1,transform:'none'}];e='cubic-bezier(.16,.84,.3,1)';}\n" +
        "else k=[{opacity:0,transform:'scale(.94)'},{opacity:1,transform:'none'}];\n" +
        // expand grows out of the given origin (the tray area); every other effect scales about
        // the page center
        "const prev=b.style.transformOrigin,ox=fx==='expand'&&o.ox!=null?o.ox:innerWidth/2,oy=fx==='expand'&&o.oy!=null?o.oy:innerHeight/2;\n" +
        "b.style.transformOrigin=ox+'px '+oy+'px';\n" +
        "const a=b.animate(k,{duration:ms,easing:e,fill:'backwards'});\n" +
        // restore the body's transform origin once the animation finishes or is cancelled
        "a.onfinish=a.oncancel=()=>{b.style.transformOrigin=prev;if(W.__pelderaWA===a)W.__pelderaWA=null};\n" +
        // hold=true: arm and straight to paused at frame 0, so native can cloak the window and
        // then release it with no first paint of the resting end-state
        "W.__pelderaWA=a;if(o.hold)a.pause();return 1}catch(e){return 0}};\n" +
        "W.__pelderaWinGo=function(){const a=W.__pelderaWA;if(a&&a.playState==='paused')a.play();return 1};\n" +
        "const f=W.__PELDERA_WINOPEN;" +
        // with injected options, play on DOMContentLoaded unless the page is hidden
        "if(f)document.addEventListener('DOMContentLoaded',()=>{if(document.visibilityState!=='hidden')W.__pelderaWinOpen(f)},{once:true});" +
        "})();";

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int size);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string cls, string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string name);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr h, out WinShape.RECT r);

    // open options for the current look, or null when animation is off
    public static Dictionary<string, object> Opts(Control web, bool hold = false) {
        if (!WinLook.AnimOn) return null;
        string fx = WinLook.AnimFx;
        double sp = WinLook.AnimSpeed;
        var o = new Dictionary<string, object> {
            ["fx"] = fx,
            ["ms"] = (int)Math.Round(BaseMs.GetValueOrDefault(fx, 200) / Math.Max(0.25, sp)),
            ["hold"] = hold,
        };
        if (fx == "expand" && web != null && web.IsHandleCreated) {
            if (TrayCenter() is Point c) {
                try {
                    Point org = web.PointToScreen(Point.Empty);
                    // Converts screen pixels to CSS pixels for the page. For example, with the
                    // tray center at X 1800, the page origin at X 1200, 144 DPI (1.5) and zoom 1,
                    // (1800 - 1200) / 1.5 gives ox = 400.
                    double zoom = web.DeviceDpi / 96.0 * ((web as Microsoft.Web.WebView2.WinForms.WebView2)?.ZoomFactor ?? 1);
                    o["ox"] = Math.Round((c.X - org.X) / zoom);
                    o["oy"] = Math.Round((c.Y - org.Y) / zoom);
                } catch { }
            }
        }
        return o;
    }

    // document-start script: the open-animation opts for the current look (or null), the
    // __pelderaWinOpen installer and the shared page script
    public static string PageScript(Control web) {
        string opts = "null";
        try {
            var o = Opts(web);
            if (o != null) opts = System.Text.Json.JsonSerializer.Serialize(o);
        } catch { }
        // Options are assigned before Js runs because the installer reads __PELDERA_WINOPEN once, at
        // install time. The "\n;" keeps the next script from joining onto Js.
        return "window.__PELDERA_WINOPEN=" + opts + ";" + Js + "\n;" + WinLook.SharedPageScript();
    }

    // cloak or uncloak the window through DWM
    static void Cloak(Form f, bool on) {
        if (!f.IsHandleCreated) return;
        int v = on ? 1 : 0;  // DWMWA_CLOAK=13
        try { DwmSetWindowAttribute(f.Handle, 13, ref v, sizeof(int)); } catch { }
    }

    // hold-then-go: the window goes up cloaked and held, the animation is armed paused at
    // frame 0, then the cloak releases together with play; a guard timer reveals it anyway
    public static void Show(Form f, WebView2 web, bool pageReady, Action show) {
        Dictionary<string, object> o = null;
        try {
            // Animates only a hidden window with a live handle and an initialized CoreWebView2, on
            // OS major version 10 or later. Otherwise the window is shown directly.
            if (pageReady && !f.Visible && f.IsHandleCreated && web?.CoreWebView2 != null && Environment.OSVersion.Version.Major >= 10)
                o = Opts(web, hold: true);
        } catch { o = null; }
        if (o == null) { show(); return; }

        // reveal can be reached from the guard timer, from Start, or from a failed show. This flag
        // makes only the first call take effect.
        bool done = false;
        // If the script has not answered within 180 ms, the window is revealed and the animation
        // played anyway.
        var guard = new System.Windows.Forms.Timer { Interval = 180 };
        void reveal(bool play) {
            if (done) return;
            done = true;
            guard.Stop(); guard.Dispose();
            Cloak(f, false);
            WinShape.Hold(f, false);
            try { if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync(play ? "window.__pelderaWinGo&&__pelderaWinGo()" : "window.__pelderaWA&&__pelderaWA.finish()"); } catch { }
        }
        guard.Tick += (_, _) => reveal(true);
        // The window is cloaked before show so that its first paint is never seen.
        Cloak(f, true);
        WinShape.Hold(f, true);
        try { show(); }
        catch { reveal(false); throw; }
        guard.Start();
        Start(f, web, o, reveal);
    }

    /// <summary>
    /// Every failure ends in reveal(false), so no exception escapes this async void method.
    /// </summary>
    static async void Start(Form f, WebView2 web, Dictionary<string, object> o, Action<bool> reveal) {
        try {
            var r = await web.CoreWebView2.ExecuteScriptAsync("window.__pelderaWinOpen?__pelderaWinOpen(" + System.Text.Json.JsonSerializer.Serialize(o) + "):0");
            // Any result but "1" (no installer, no body, or a script error) reveals the window at
            // the finished end state instead of playing.
            if (r != "1") { reveal(false); return; }
            // give the page a moment to paint the paused first frame, then release
            await System.Threading.Tasks.Task.Delay(34);
            reveal(true);
        } catch { reveal(false); }
    }

    // center of the taskbar's notification area in screen px; falls back to near the right end
    // of the taskbar, then to the bottom-right of the primary screen's working area
    static Point? TrayCenter() {
        try {
            IntPtr bar = FindWindow("Shell_TrayWnd", null);
            IntPtr tray = bar == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(bar, IntPtr.Zero, "TrayNotifyWnd", null);
            // A taskbar rectangle with no width is rejected and the working-area fallback is used.
            if ((tray != IntPtr.Zero || bar != IntPtr.Zero) && GetWindowRect(tray != IntPtr.Zero ? tray : bar, out var r) && r.R > r.L)
                return tray != IntPtr.Zero ? new Point((r.L + r.R) / 2, (r.T + r.B) / 2) : new Point(r.R - 60, (r.T + r.B) / 2);
            var wa = Screen.PrimaryScreen.WorkingArea;
            return new Point(wa.Right - 60, wa.Bottom);
        } catch { return null; }
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

internal static class ShareHub
{
    /// <summary>
    /// Codes the user dismissed or already imported; Check never offers these again while the app
    /// runs.
    /// </summary>
    static readonly HashSet<string> dismissed = new();
    /// <summary>
    /// lastMade is the last code this app made or copied, so Check does not offer the user's own
    /// code back to them.
    /// </summary>
    static string lastMade, detected;
    static string RefCode => ShareCore.CleanRef(Settings.String("peldera.referral"));

    public static string KindLabel(string kind, bool music = false)
        => kind switch { "fx" => AgentFxText.Text("Agent 灯效"), "show" => music ? L10n.L("音乐灯光秀") : L10n.L("灯光秀"), "custom" => L10n.L("分区灯效"), _ => L10n.L("灯效组合") };

    public static string ErrText(ShareCore.Err e)
        => L10n.L(e switch
        {
            ShareCore.Err.NotCode   => "没找到分享码（应以 PELDERA-SHARE1: 开头，或是 share.example/s 的链接）",
            ShareCore.Err.TooBig    => "分享码太大，超过 16 KB",
            ShareCore.Err.NotShare  => "这不是 Peldera 分享码",
            ShareCore.Err.UnknownKind => "这个分享码来自更新版本的 Peldera，请先更新 Peldera",
            _ => "分享码不完整或被改过，请让对方重新复制一次",
        });

    static string Clip()
    {
        // Clipboard access can throw, so any failure is treated as there being no text.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { return null; }
    }
    static bool SetClip(string s)
    {
        // A clipboard failure is reported as false rather than thrown.
        try { Clipboard.SetText(s); return true; } catch { return false; }
    }

    // ---- 分享 + 复制 + 发现
    public static object Make(Lights l, JsonElement m, out bool locked)
    {
        string S(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        locked = false;
        // Without Pro, locked is set and nothing is built.
        if (!Pro.Unlocked) { locked = true; return null; }
        var kind = S("kind");
        string name;
        byte[] file;
        switch (kind)
        {
            case "preset":
            {
                // A missing or non-numeric index becomes -1, which the range check below rejects.
                int i = m.TryGetProperty("i", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : -1;
                if (i < 0 || i >= PresetStore.Items.Count) return null;
                var p = PresetStore.Items[i];
                name = p.Name;
                file = ZoneShows.Embed(
                    PresetCodec.Encode(new[] { p }, PresetStore.AppVersion, false),
                    p.Custom != null ? new[] { p.Custom } : Array.Empty<CustomDef>(),
                    ShowStore.Def);
                break;
            }
            case "show":
            {
                bool music = S("show") == "music";
                var nm = S("name");
                if (nm == null) return null;
                var defs = ShowStore.ExportList(nm, music);
                // An unknown show returns an error message instead of null, so the page can say
                // why.
                if (defs.Count == 0) return new { t = "shareMade", err = L10n.L("找不到这场灯光秀") };
                name = defs[0].Name;
                file = System.Text.Encoding.UTF8.GetBytes(ShowCodec.Encode(defs));
                break;
            }
            case "custom":
            {
                if (!m.TryGetProperty("def", out var o)) return null;
                var c = CustomFxStore.FromObj(o);
                if (c.Name.Length == 0) c.Name = L10n.L("我的分区灯效");
                var p = new PelderaPreset { Name = c.Name, Base = new() { Kind = "custom", Effect = c.Name }, Custom = c };
                name = c.Name;
                file = ZoneShows.Embed(
                    PresetCodec.Encode(new[] { p }, PresetStore.AppVersion, true),
                    new[] { c },
                    ShowStore.Def);
                break;
            }
            default: return null;
        }
        var data = ShareCore.DataFromFile(file);
        if (data == null) return new { t = "shareMade", err = L10n.L("生成分享码失败") };
        string code, link;
        // Any ShareException from Encode is reported as too large, with a hint to export a file
        // instead.
        try { code = ShareCore.Encode(new ShareCore.Payload { Kind = kind, Name = name, Ref = RefCode, Data = data }); }
        catch (ShareCore.ShareException) { return new { t = "shareMade", err = L10n.L("内容太多，生成不了分享码") + "\n"
            + L10n.L("分享码最多 16 KB。可以用「导出…」存成文件发给朋友。") }; }
        link = ShareCore.Link(code, RefCode);
        bool asLink = S("as") == "link";
        bool copied = SetClip(asLink ? link : code);
        // The bare code is remembered even when the link was copied, because Check compares the
        // codes that Find extracts.
        lastMade = code;
        return new { t = "shareMade", code, link, name,
            label = KindLabel(kind, kind == "show" && S("show") == "music"),
            copied, asLink };
    }

    public static void Copy(JsonElement m)
    {
        if (m.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
            && t.GetString() is { Length: > 0 } s)
        {
            SetClip(s);
            // If the copied text holds no code, the previous lastMade is kept.
            lastMade = ShareCore.Find(s) ?? lastMade;
        }
    }

    // (message, isError, didImport)
    public static (string msg, bool error, bool import) Import(Lights l, string text)
    {
        ShareCore.Payload p;
        try { p = ShareCore.Decode(text); }
        catch (ShareCore.ShareException e) { return (ErrText(e.Code), true, false); }

        // Agent effects only open a trial-play dialog and are never stored, so the import flag
        // stays false.
        if (p.Kind == "fx")
        {
            AgentFxDialog.Open(Form.ActiveForm, l.Keys, () => { },
                ShareCore.Canonical(p.Data), null, l.Board);
            return (AgentFxText.Text("导入试播"), false, false);      // 播一下，不入库
        }

        var found = ShareCore.Find(text);
        // The imported code is dismissed so the clipboard check stops offering it.
        if (found != null) dismissed.Add(found);
        string msg;
        bool err, impZone = false;
        if (p.Kind == "show")
        {
            try
            {
                var (defs, skipped) = ShowCodec.Decode(FxRename.Text(System.Text.Encoding.UTF8.GetString(ShareCore.FileBytes(p))));
                var done = ShowStore.Import(defs);
                impZone = done.Count > 0;
                var lines = new List<string>();
                if (skipped > 0) lines.Add(L10n.L("{0}里有 {1} 场读不出来，跳过了", L10n.L("分享码"), skipped));
                // These are segments whose effect is neither known for this show type nor a game
                // effect. At most four names are listed, followed by "etc.".
                var gone = defs.SelectMany(d => d.Segs.Where(s => !ShowStore.Known(s.Effect, d.Music) && !ShowCore.IsGame(s.Effect)))
                    .Select(s => s.Effect).Distinct().ToList();
                if (gone.Count > 0) lines.Add(L10n.L("这台电脑没有：{0}{1}，这几段播放时跳过",
                    string.Join(L10n.Zh ? "、" : ", ", gone.Take(4).Select(L10n.FxTitle)),
                    gone.Count > 4 ? L10n.L(" 等") : ""));
                var head = done.Count > 0
                    ? L10n.L("导入了 {0} 场：{1}{2}", done.Count,
                        string.Join(L10n.Zh ? "、" : ", ", done.Take(3).Select(x => (L10n.Zh ? "「" : "“") + x.Item1 + (L10n.Zh ? "」" : "”"))),
                        done.Count > 3 ? L10n.L(" 等") : "")
                    : L10n.L("没有导入");
                msg = string.Join("\n", new[] { head }.Concat(lines));
                // A partial import counts as an error so the skipped-item notes stay visible.
                err = done.Count == 0 || lines.Count > 0;
            }
            catch (ShowCodec.BadFile bad)
            {
                msg = L10n.L("{0}：{1}", L10n.L("分享码"), L10n.Msg(bad.Message));
                err = true;
            }
        }
        else
        {
            var (m2, e2) = PresetStore.ImportBlobs(l,
                new[] { (L10n.L("分享码"), ShareCore.FileBytes(p)) }, null, null);
            msg = m2; err = e2;
        }
        // 比本版新的分享码：已尽量导入，但提示——新版才有的设置这里认不出
        if (p.V > 1)
        {
            msg += "\n" + L10n.L("分享码来自更新版本的 Peldera，已尽量导入，新版才有的设置会被忽略");
            err = true;
        }
        return (msg, err, impZone);
    }

    public static object Check()
    {
        // Cleared on every check, so Dismiss only acts on the result of the latest check.
        detected = null;
        var text = Clip();
        // Clipboard text longer than 32768 characters is ignored without being searched.
        if (text != null && text.Length <= 32768)
        {
            var code = ShareCore.Find(text);
            if (code != null && code != lastMade && !dismissed.Contains(code))
            {
                try
                {
                    var p = ShareCore.Decode(code);
                    detected = code;
                    return new { t = "shareDetected", name = p.Name,
                        description = p.Kind == "fx" ? AgentFxStore.Summary(p.Data) : "",
                        label = KindLabel(p.Kind, ShareCore.IsMusicShow(p)) };
                }
                catch (ShareCore.ShareException) { }   // 不是能用的分享码 —— 当没有
            }
        }
        // A reply carrying only t means nothing was detected.
        return new { t = "shareDetected" };
    }
    public static void Dismiss()
    {
        if (detected != null) dismissed.Add(detected);
        detected = null;
    }
    public static string TextOf(JsonElement m)
        => m.TryGetProperty("detected", out var f) && f.ValueKind == JsonValueKind.True ? detected
         : m.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()
         : null;
    public static string ClipCode()
    {
        var text = Clip();
        return text != null && text.Length <= 32768 ? ShareCore.Find(text) : null;
    }
}

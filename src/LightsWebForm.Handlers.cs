using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace DeviceBattery;

internal sealed partial class LightsWebForm : Form {
    void SendDeviceSettingsAvailability()
    {
        var model = DSModel.For(L.Id);
        Post(new { t = "deviceSettings", available = model != null && DSDevice.Find(model) != null, rows = Array.Empty<object>(), text = "" });
    }

    bool DeviceSettingsMessage(JsonElement m, string t)
    {
        if (t == "ready") { SendDeviceSettingsAvailability(); return false; }
        if (t != "deviceSettingsRead" && t != "deviceSettingsWrite") return false;
        // A request that arrives while another run is in progress is consumed and dropped.
        if (deviceSettingsBusy) return true;
        var model = DSModel.For(L.Id);
        if (model == null) return true;
        // The storage warning is confirmed once per form. Cancelling still posts an empty result
        // so the page leaves its pending state.
        if (!deviceSettingsConfirmed) {
            if (MessageBox.Show(this, L10n.L(DeviceSettingsConfirmation), L10n.L("会写进键盘存储"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) {
                Post(new { t = "deviceSettings", available = true, rows = Array.Empty<object>(), text = "" });
                return true;
            }
            deviceSettingsConfirmed = true;
        }
        // A null id selects Load in RunDeviceSettings. Only a write sets it.
        string id = null;
        int value = 0;
        // A write needs a string id and an Int32 value. Malformed writes are consumed silently.
        if (t == "deviceSettingsWrite" && (!m.TryGetProperty("id", out var idProperty) || idProperty.ValueKind != JsonValueKind.String || (id = idProperty.GetString()) == null || !m.TryGetProperty("value", out var valueProperty) || !valueProperty.TryGetInt32(out value))) return true;
        if (t == "deviceSettingsWrite") {
            var setNote = RemoteConfig.FeatureNote("onboard_write");
            // The remote switch blocks writes only. Reads still go through.
            if (setNote != null) { Post(new { t = "deviceSettings", available = true, rows = Array.Empty<object>(), text = setNote }); return true; }
        }
        deviceSettingsBusy = true;
        _ = RunDeviceSettings(model, id, value);
        return true;
    }

    async Task RunDeviceSettings(DSModel model, string id, int value)
    {
        object message;
        try {
            var snapshot = await Task.Run(async () => {
                // The queue lets only one device-settings run proceed at a time. It is released in
                // the finally block together with the held players.
                await deviceSettingsQueue.WaitAsync();
                var online = Online();
                var targets = Lights.All.Where(l => online != null && online.Contains(l) && model.Boards.Contains(l.Board.Id)).ToArray();
                var held = new List<Lights>();
                try {
                    // Each light is added to held before Hold is called, so the finally block
                    // unholds it even when Hold fails. A player already held elsewhere aborts the
                    // run before any further lights are taken.
                    foreach (var l in targets) { if (l.Player.HeldBy != null) throw new DSError("灯效通道尚未释放，请稍后重试。"); held.Add(l); if (!l.Player.Hold("原厂设置 ", 1500)) throw new DSError("灯效通道尚未释放，请稍后重试。"); }
                    var device = DSDevice.Find(model) ?? throw new DSError("无法唯一确认当前有线键盘，请检查连接。");
                    // The per-path IO gate keeps other traffic to the same device from
                    // interleaving with this read or write.
                    lock (DevGate.Io(device.DevicePath)) using (var d = new DSDevice(model, device))
                        return id == null ? deviceSettings.Load(d) : deviceSettings.Save(d, id, value);
                } finally {
                    foreach (var l in held) l.Player.Unhold();
                    deviceSettingsQueue.Release();
                }
            });
            message = new {
                t = "deviceSettings", available = true, text = L10n.L("已读回核对。"),
                rows = model.Capabilities.Select(c => new {
                    id = c.Id,
                    title = L10n.L(c.Title),
                    kind = c.Kind.ToString().ToLowerInvariant(),
                    reason = c.UnsupportedReason == null ? null : L10n.L(c.UnsupportedReason),
                    value = snapshot.Values.TryGetValue(c.Id, out var current) ? (int?)current : null,
                    options = c.Options.Select(o => new { value = o.Value, title = L10n.L(o.Title) })
                })
            };
        } catch (Exception e) {
            // After any failure the session is replaced, so the next read or write does not reuse
            // state from the failed run.
            deviceSettings = new DSSession();
            message = new { t = "deviceSettings", available = true, rows = Array.Empty<object>(), text = L10n.L(e.Message) };
        }
        // Cleared on both the success and failure paths, because the catch takes every exception.
        deviceSettingsBusy = false;
        // The form may have been closed during the await.
        if (!IsDisposed) Post(message);
    }

    void ImportDroppedEffects(JsonElement message)
    {
        if (!message.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array) return;
        PelderaPreset firstPreset = null; string firstCustom = null, firstShow = null, firstKind = null; bool firstShowSound = false;
        bool warnings = false; var done = new List<string>(); int shown = 0; string agentText = null;
        foreach (var f in files.EnumerateArray()) {
            // Every entry counts toward the cap, including files skipped for their extension. The
            // 11th entry adds the note and stops the loop.
            if (++shown > 10) { done.Add(L10n.L("一次最多导入 10 个文件")); warnings = true; break; }
            var name = f.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "";
            var ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext != ".lumofx" && ext != ".lumoshow") continue;
            try {
                var text = f.GetProperty("text").GetString();
                // Rejects empty text and anything over 2,000,000 characters or UTF-8 bytes. The
                // bare throw lands in the catch, which reports the file as unreadable.
                if (string.IsNullOrEmpty(text) || text.Length > 2000000 || Encoding.UTF8.GetByteCount(text) > 2000000) throw new Exception();
                // Agent documents are only recognised up to 65536 UTF-8 bytes. The first one is
                // kept and any later ones are reported. It is only opened when no other file
                // produced an import.
                if (ext == ".lumofx" && Encoding.UTF8.GetByteCount(text) <= 65536 && AgentFxStore.IsAgentDocument(text)) {
                    if (agentText == null) { agentText = text; continue; }
                    done.Add(L10n.L("一次只能导入一个 Agent 灯效,「{0}」没导入", name)); warnings = true; continue;
                }
                if (ext == ".lumofx") {
                    var (msg, warn) = PresetStore.ImportBlobs(L, new[] { (name, Encoding.UTF8.GetBytes(text)) }, null, (p, customOnly) => {
                        // Only the first imported item across all dropped files is remembered.
                        // This leaves exactly one of firstPreset, firstCustom or firstShow set.
                        if (firstKind != null) return;
                        firstKind = customOnly ? "custom" : "preset";
                        if (customOnly) firstCustom = p.Base.Effect; else firstPreset = p;
                    });
                    done.Add(msg); warnings |= warn;
                } else {
                    var (defs, skipped) = ShowCodec.Decode(FxRename.Text(text));
                    var res = ShowStore.Import(defs);
                    if (firstKind == null && res.Count > 0) { firstKind = "show"; firstShow = res[0].Item1; firstShowSound = res[0].Item2; }
                    done.Add(L10n.L("导入了 {0} 场灯光秀", res.Count));
                    if (skipped > 0) { done.Add(L10n.L("{0}里有 {1} 场读不出来，跳过了", name, skipped)); warnings = true; }
                    // Lists at most four missing effects. With 6 unknown, four names are shown
                    // followed by " 等".
                    var unknown = defs.SelectMany(d => d.Segs.Where(s => !ShowStore.Known(s.Effect, d.Music))).Select(s => s.Effect).Distinct().ToList();
                    if (unknown.Count > 0) { done.Add(L10n.L("这台电脑没有：{0}{1}，这几段播放时跳过", string.Join(", ", unknown.Take(4).Select(L10n.FxTitle)), unknown.Count > 4 ? L10n.L(" 等") : "")); warnings = true; }
                }
            } catch { done.Add(L10n.L("「{0}」读不出来", name)); warnings = true; }
        }
        // Takes the agent path only when nothing else was imported. The other messages then go to
        // the log instead of the page.
        if (agentText != null && firstKind == null) {
            AsusKbLink.LogTo("agentfx", "拖进灯效窗口的 .lumofx 是 Agent 灯效,打开导入窗口"
                + (done.Count > 0 ? ":" + string.Join(" ", done) : ""));
            BeginInvoke(() => OpenAgentFx(agentText));
            return;
        }
        if (firstKind != null) {
            ShowChanged(false, null, null);
            CfxChanged();
            SendGroups();
        }
        if (firstShow != null) {
            var ofx = ShowFx(firstShow, firstShowSound);
            if (ofx != null && !L.Play(ofx)) SendLocked(firstShowSound ? "音乐灯光秀" : "灯光秀");
            Post(ShowStore.EditorInit(firstShow, firstShowSound));
            Post(ShowThumbs(firstShowSound));
        } else if (firstCustom != null) {
            var ofx = L.Reactives.FirstOrDefault(c => c.Name == "我的:" + firstCustom);
            if (ofx != null && !L.Play(ofx)) SendLocked("分区灯效");
            cfxWasPlaying = L.Player.Playing;
            Post(CustomFxStore.EditorInit(L, firstCustom));
            Post(CfxThumbs());
        } else if (firstPreset != null) {
            PresetStore.Relink(firstPreset); var msg = L.ApplyPreset(firstPreset, out var note, false);
            if (note != null) SendLocked(note); if (msg != null) { done.Add(msg); warnings = true; }
        }
        var summary = string.Join("\n", done);
        // A preset import reopens the preset list with the summary. Otherwise a result is posted
        // only when there is text.
        if (firstKind == "preset")
            Post(new { t = "presets", list = PresetStore.List(L), msg = summary, warn = warnings, open = true });
        else if (summary.Length > 0) Post(new { t = "dropResult", msg = summary, warn = warnings });
    }

    bool OnbMessage(JsonElement m, string t)
    {
        switch (t) {
            case "onbGet": {
                bool conn = m.TryGetProperty("conn", out var cv) && cv.ValueKind == JsonValueKind.True;
                string key = "lights.onb." + L.Id, okey;
                var onb = Settings.String(key);
                // The onboarding state is decided once, and only while connected. It becomes
                // "done" when a last-played setting exists and "show" otherwise, and it is then
                // persisted.
                if (onb == null && conn) { okey = Settings.String(L.P + "last") != null ? "done" : "show"; Settings.Set(key, onb = okey); }
                bool music = OnboardPicks.MusicOK();
                // Picks come before the fallback list. Names with no favourite key are dropped,
                // and duplicates keep their first position.
                var favs = OnboardPicks.Picks(L.Keys.Length, music).Concat(OnboardPicks.Fallback)
                    .Select(n => Curated.FavKey(L, n)).Where(x => x != null).Distinct().ToArray();
                Post(new {
                    t = "onb", board = L.Id, show = conn && onb == "show", recs = favs,
                    curated = Curated.Scenes.Select(s => new {
                        g = s.Item1,
                        keys = s.Item2.Select(n => Curated.FavKey(L, n)).Where(x => x != null).Distinct().ToArray()
                    }).ToArray(), fade = SwitchFade.Secs, fades = SwitchFade.Choices,
                    transition = SwitchFade.Kind, site = OnboardLinks.Devices
                });
                return true;
            }
            case "onbDismiss": Settings.Set("lights.onb." + L.Id, "done"); KMLog.Write(L.Id + ":关掉了推荐条", "[上手]"); return true;
            case "onbTry": KMLog.Write(L.Id + ":点了推荐 " + (m.TryGetProperty("id", out var oi) ? oi.GetString() : "?"), "[上手]"); return true;
            case "switchFade":
                if (m.TryGetProperty("transition", out var transition) && transition.ValueKind == JsonValueKind.String)
                    SwitchFade.Kind = transition.GetString();
                // Clamped to 0..1 seconds, so 2.5 becomes 1.
                if (m.TryGetProperty("v", out var v) && v.TryGetDouble(out var d)) SwitchFade.Secs = Math.Clamp(d, 0, 1);
                return true;
            case "fxHover": {
                var hid = m.TryGetProperty("id", out var hv) && hv.ValueKind == JsonValueKind.String ? hv.GetString() : null;
                double hts = m.TryGetProperty("t0", out var hv0) && hv0.TryGetDouble(out var hv0d) ? hv0d : Now.Seconds;
                if (hid == null) return true;
                // Only one preview renders at a time. Overlapping requests get an immediate null
                // frame so the page is not left waiting.
                if (hoverBusy) { Post(new { t = "fxHover", id = hid, f = (string)null }); return true; }
                hoverBusy = true;
                // Captured so the render uses the board as it was when the request arrived.
                var hl = L;
                _ = Task.Run(() => { try { return HoverThumb.Frame(hl, hid, hts); } catch (Exception he) { Log("悬停预览出错 " + hid + "\n" + he.Message); return null; } })
                    .ContinueWith(r => UiSafe.Post(this, () => {
                        hoverBusy = false;
                        var gif = r.Status == TaskStatus.RanToCompletion ? r.Result : null;
                        Post(new { t = "fxHover", id = hid, f = gif == null ? null : Convert.ToBase64String(gif) });
                    }));
                return true;
            }
            case "noKb": switch (m.TryGetProperty("a", out var a) ? a.GetString() : "") {
                case "report": BeginInvoke(() => Feedback.Open(L, "unsupported", this)); break;
                case "site": try { Process.Start(new ProcessStartInfo(OnboardLinks.Devices) { UseShellExecute = true }); } catch { } break;
                case "dl": try { Process.Start(new ProcessStartInfo("ms-settings:personalization-lighting") { UseShellExecute = true }); } catch { } break;
                case "quit": {
                    var hit = noKbHit;
                    // noKbQuitting blocks a second quit and makes PostNoKb show the busy label.
                    if (hit != null && !noKbQuitting) {
                        noKbQuitting = true; PostNoKb();
                        _ = Task.Run(() => DriverConflict.Quit(hit)).ContinueWith(r => UiSafe.Post(this, () => {
                            noKbQuitting = false;
                            var q = r.Status == TaskStatus.RanToCompletion && r.Result;
                            // A failed quit leaves a note and keeps the hit. Either way the scan
                            // runs again.
                            noKbNote = q ? null : L10n.L("{0} 没有完全退出，请从它的托盘图标里退出", hit.Name);
                            if (q) noKbHit = null;
                            PostNoKb(); NoKbCheck();
                        }));
                    }
                    break;
                }
                case "check": NoKbCheck(); break;
            } return true;
        }
        return false;
    }

    void NoKbCheck()
    {
        // Skips scanning while a quit is in progress, so a scan cannot replace the hit being quit.
        if (noKbBusy || noKbQuitting) return;
        noKbBusy = true;
        _ = Task.Run(() => {
            var known = OfficialDrivers.Names.Concat(Lio87Proto.OfficialProcs).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var byProc = new Dictionary<string, DriverConflict.Hit>(StringComparer.OrdinalIgnoreCase);
            Process[] procs;
            // If the process list cannot be read, the result is null, meaning no conflict is
            // shown.
            try { procs = Process.GetProcesses(); } catch { return null; }
            foreach (var p in procs) using (p) {
                try {
                    var n = p.ProcessName;
                    if (!known.Contains(n)) continue;
                    // Groups running processes by name, case-insensitively, and collects every
                    // PID. Only the first group is reported.
                    if (!byProc.TryGetValue(n, out var h)) byProc[n] = h = new DriverConflict.Hit { Proc = n, Name = DriverConflict.NameOf(n), Pids = Array.Empty<int>() };
                    h.Pids = h.Pids.Append(p.Id).ToArray();
                } catch { continue; }
            }
            return byProc.Values.FirstOrDefault();
        }).ContinueWith(r => UiSafe.Post(this, () => {
            noKbBusy = false;
            var h = r.Status == TaskStatus.RanToCompletion ? r.Result : null;
            // 换了个软件就别挂着上一次的否则语
            if (h?.Proc != noKbHit?.Proc) noKbNote = null;
            noKbHit = h; PostNoKb();
        }));
    }

    void PostNoKb()
    {
        // Nothing is posted before the page has signalled ready.
        if (!ready) return;
        var h = noKbHit;
        Post(new {
            t = "noKbDrv",
            text = h != null
                ? noKbNote ?? (DriverConflict.SharedAsusLighting(h.Proc)
                    ? L10n.L("奥创还会控制主板、内存和其他外设。退出它可能让这些灯效变化；只交给 Peldera 控制键盘时，可先在 Aura Sync 中取消这把键盘的同步。")
                    : L10n.L("{0} 正在运行，会抢键盘：先退出它，再拔插一次键盘。", h.Name))
                : L10n.L("开着键盘的官方驱动或灯光软件时，先把它退出，再拔插一次键盘。"),
            quit = h == null ? null : noKbQuitting ? L10n.L("正在退出…") : L10n.L(DriverConflict.SharedAsusLighting(h.Proc) ? "退出奥创" : "退出它"),
            busy = noKbQuitting, dl = LampArrayKb.DynamicLightingOn().GetValueOrDefault()
        });
    }

    bool RcMessage(JsonElement m, string t)
    {
        try {
            switch (t) {
                case "ready":
                    // Subscribes only once, and unsubscribes on dispose so remote changes stop
                    // posting into a closed form.
                    if (!rcHooked) {
                        rcHooked = true;
                        Action onRc = () => UiSafe.Post(this, RcRefresh);
                        RemoteConfig.Changed += onRc;
                        Disposed += (_, _) => RemoteConfig.Changed -= onRc;
                    }
                    BeginInvoke(() => { RcEnforce(); Post(RemoteConfig.UiState()); });
                    return false; // 让 default 继续处理 ready
                case "play": {
                    var id = m.TryGetProperty("id", out var pv) && pv.ValueKind == JsonValueKind.String ? pv.GetString() : null;
                    // Effect ids have a one-character prefix followed by a colon. For "e:Wave" the
                    // name checked is "Wave". RcFilter uses the same shape.
                    if (id != null && id.Length > 2 && id[1] == ':') {
                        var note = RemoteConfig.EffectNote(id[2..]);
                        if (note != null) { ShowMsg(note, true, null); return true; }
                    }
                    return false;
                }
                case "resume":
                    var rn = RemoteConfig.EffectNote(L.Player.CurrentName ?? L.LastName);
                    if (rn != null) { ShowMsg(rn, true, null); return true; }
                    return false;
                case "rcUpdate":
                    BeginInvoke(() => RemoteConfig.RunUpdate(this));
                    return true;
                case "rcDownload":
                    RemoteConfig.OpenDownload();
                    return true;
                case "rcQuit":
                    BeginInvoke(() => TrayApp.Instance?.Quit());
                    return true;
                case "rcDismiss":
                    RemoteConfig.DismissNotice(m.TryGetProperty("id", out var mid) && mid.ValueKind == JsonValueKind.String ? mid.GetString() : null);
                    return true;
                case "rcDismissSuggest":
                    RemoteConfig.DismissSuggest();
                    return true;
                case "rcOpen":
                    RemoteConfig.OpenNotice(m.TryGetProperty("id", out var oid) && oid.ValueKind == JsonValueKind.String ? oid.GetString() : null, null);
                    return true;
            }
        } catch (Exception e) { Log("远程控制消息出错 " + e.Message); return t.StartsWith("rc", StringComparison.Ordinal); }
        return false;
    }

    void RcRefresh()
    {
        // The refresh is posted, so it can arrive after the form is gone.
        if (IsDisposed) return;
        RcEnforce();
        SendGroups();
        if (ready) Post(RemoteConfig.UiState());
    }

    void RcEnforce()
    {
        var p = L.Player;
        var ov = p.CurrentOverlay;
        // A switched-off overlay is removed. A switched-off running effect is stopped and its note
        // shown.
        if (ov != null && RemoteConfig.EffectKilled(ov.Name)) L.SetOverlay(null);
        if (p.Playing) {
            var note = RemoteConfig.EffectNote(p.CurrentName);
            if (note != null) { L.Stop(false); ShowMsg(note, true, null); }
        }
    }

    // 灯效列表(Groups 形状: {id:"e:名",...}) 里的关闭项剔除,发给前端前套一下
    object RcFilter(object groups)
    {
        // Returns the original object untouched when no effect is switched off.
        if (!RemoteConfig.AnyEffectKilled) return groups;
        try {
            var arr = JsonSerializer.SerializeToNode(groups, Json) as System.Text.Json.Nodes.JsonArray;
            if (arr == null) return groups;
            // ToList takes a snapshot because arr.Remove below changes the array while it is being
            // walked.
            foreach (var g in arr.OfType<System.Text.Json.Nodes.JsonObject>().ToList()) {
                var rows = g["rows"] as System.Text.Json.Nodes.JsonArray;
                if (rows == null || rows.Count == 0) continue; // 不是灯效列表,原样
                // Walks backwards so RemoveAt does not shift rows that have not been checked yet.
                for (int i = rows.Count - 1; i >= 0; i--) {
                    if (rows[i] is System.Text.Json.Nodes.JsonObject r && r["id"] is System.Text.Json.Nodes.JsonValue idv
                        && idv.TryGetValue<string>(out var id) && id.Length > 2 && id[1] == ':'
                        && RemoteConfig.EffectKilled(id[2..])) rows.RemoveAt(i);
                }
                // 行全被剔除且没有 show/agent 项 → 整组去掉,免得留一组空的
                if (rows.Count == 0 && g["show"] == null && g["agent"] == null) arr.Remove(g);
            }
            // From here a JsonArray node is sent instead of the original object. Any failure sends
            // the unfiltered list.
            return arr;
        } catch (Exception e) { Log("远程控制过滤灯效列表出错 " + e.Message); return groups; }
    }
}

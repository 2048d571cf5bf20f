using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery;

internal static class Ex60Diag
{
    internal static bool running;


    internal static Definition LoadDefinition()
    {
        using var s = typeof(Ex60Diag).Assembly.GetManifestResourceStream("ex60_diag_definition.json")!;
        return JsonSerializer.Deserialize<Definition>(s)!;
    }


    /// <summary>
    /// Only the single-byte commands 1, 57 and 246, or command 26 for a row/col listed in the
    /// definition, may be sent.
    /// </summary>
    internal static bool Valid(byte[] p, Definition d) =>
        p != null && ((p.Length == 1 && (p[0] is 1 or 57 or 246)) ||
                      (p.Length == 3 && p[0] == 26 && d.keys.Any(k => k.row == p[1] && k.col == p[2])));


    internal static string Hex(byte[] p) => Convert.ToHexString(p);


    internal static Report Read(Stream io, Definition d)
    {
        var result = new Report { definitionSource = d.source };
        static string Version(byte[] r)
        {
            var n = r[1];
            // payload[1] is a length, and the text starts at payload[2]. Lengths 1..30 of
            // printable ASCII fit the 32-byte payload; anything else is kept as hex.
            return n > 0 && n <= 30 && r.Skip(2).Take(n).All(x => x is >= 32 and <= 126)
                ? Encoding.ASCII.GetString(r, 2, n)
                : "raw:" + Hex(r);
        }

        // An empty read logs report ID -1. Length excludes the report ID byte.
        void Log(string direction, byte[] b, int n) =>
            result.packets.Add(new Packet(result.packets.Count + 1, DateTimeOffset.Now.ToString("O"), direction, n > 0 ? b[0] : -1, Math.Max(0, n - 1), Hex(b.Take(n).ToArray())));

        byte[] Send(byte[] p)
        {
            if (!Valid(p, d)) throw new InvalidDataException("command whitelist");
            // The output report is report ID 0 followed by the command, zero-padded to 33 bytes.
            var o = new byte[33];
            p.CopyTo(o, 1);
            Log("out", o, 33);
            // One 350 ms token covers both the write and the read. Expiry surfaces as
            // OperationCanceledException, which is recorded as "timeout".
            using var c = new CancellationTokenSource(350);
            io.WriteAsync(o.AsMemory(), c.Token).AsTask().GetAwaiter().GetResult();
            var b = new byte[256];
            var l = io.ReadAsync(b.AsMemory(), c.Token).AsTask().GetAwaiter().GetResult();
            Log("in", b, l);
            // A reply is accepted only if it is exactly 33 bytes, starts with report ID 0 and
            // echoes every command byte, including row and col for per-key reads. The 32 bytes
            // after the report ID are returned, so payload[0] is the echoed command.
            return l != 33 || b[0] != 0 || !b.AsSpan(1, p.Length).SequenceEqual(p)
                ? throw new InvalidDataException("report ID / length / command / row / col")
                : b.Skip(1).Take(32).ToArray();
        }

        byte[] Post(byte[] p)
        {
            var a = Send(p);
            var b = Send(p);
            return a.SequenceEqual(b) ? a : throw new InvalidDataException("repeat mismatch");
        }

        void Guard()
        {
            if (Send([57])[1] != result.profile)
                throw new InvalidDataException("profile changed");
        }

        try
        {
            result.firmware = Version(Post([1]));
            result.hardware = Version(Post([246]));
            result.profile = Post([57])[1];
            if (result.profile > 2)
                throw new InvalidDataException("profile range");
            var known = d.knownFirmware.Contains(result.firmware);
            foreach (var k in d.keys)
            {
                // The profile is checked before, between and after both reads, so a profile switch
                // during a key's read aborts the run.
                Guard();
                var a = Send([26, (byte)k.row, (byte)k.col]);
                Guard();
                var b = Send([26, (byte)k.row, (byte)k.col]);
                Guard();
                if (!a.SequenceEqual(b))
                    throw new InvalidDataException("HE repeat mismatch");

                Value Field(int at)
                {
                    // Big-endian 16-bit value, e.g. bytes 1,44 give 300, which is 3.0 mm with
                    // scale 100.
                    var raw = a[at] * 256 + a[at + 1];
                    // Precision, scale and mm are filled only for firmware listed in the
                    // definition; otherwise only raw is reported.
                    return new(raw, known ? d.precisionDigits : null, known ? d.scale : null, known ? raw / (double)d.scale : null);
                }

                result.keys.Add(new KeyData(k.row, k.col, k.name, a[14], known ? d.switches.FirstOrDefault(x => x.id == a[14])?.name : null, a[3],
                    Field(4), Field(6), Field(8), Field(10), Field(12)));
            }
            Guard();
            if (!known)
                result.errors.Add("firmware definition / precision / switch names: unable to confirm");
            else
                result.status = "已确认";
        }
        catch (Exception e) { result.errors.Add(e is OperationCanceledException ? "timeout" : e.Message); }
        return result;
    }


    private static string T(string key, params object[] args) => L10n.L(key, args);


    internal static string Text(Report r) => $"EX60 {T(r.status)}\r\n{T("读取时间: {0}", r.time)}\r\n{T("固件: {0}", r.firmware ?? T("无法确认"))}\r\n" +
        $"{T("硬件: {0}", r.hardware ?? T("无法确认"))}\r\n{T("当前档: {0}", r.profile?.ToString() ?? T("无法确认"))}\r\n" +
        string.Join("\r\n", r.keys.Select(k => T("{0} [{1},{2}] 轴 ID={3} {4}; APC={5}; RT={6} 按下={7} 释放={8}; 上死区={9} 下死区={10}; 精度={11}, scale={12}",
            k.name, k.row, k.col, k.switchId, k.switchName ?? T("无法确认"), k.apc.raw, k.rtEnabled, k.rtPress.raw, k.rtRelease.raw, k.topDeadZone.raw, k.bottomDeadZone.raw, k.apc.precisionDigits?.ToString() ?? T("无法确认"), k.apc.scale?.ToString() ?? T("无法确认")))) +
        $"\r\n{T("错误: {0}", string.Join("; ", r.errors))}\r\n{T("包序列:")}\r\n" + string.Join("\r\n", r.packets.Select(p => $"{p.sequence} {p.time} {p.direction} ID={p.reportId} len={p.length} {p.hex}"));


    internal static async void Run(Lights light)
    {
        if (running || light.Id != "ex60" || light.Player.HeldBy != null || CalibForm.Running.Contains(light.Id)) return;
        running = true;
        var held = Lights.All.Where(x => x.Board.SameKeyboard(light.Board)).ToArray();
        // If any light on the same keyboard is already held, nothing is stopped or read.
        if (held.Any(x => x.Player.HeldBy != null))
        {
            running = false;
            return;
        }
        foreach (var h in held) h.Player.Stop(false);
        Report result;
        try
        {
            result = await Task.Run(() =>
            {
                var ready = true;
                // &= does not short-circuit, so Hold is attempted on every player even after one
                // fails.
                foreach (var h in held) ready &= h.Player.Hold("EX60 诊断（只读）", 1500);
                if (!ready) throw new IOException("player release timeout");
                using var io = Ex60Exclusive.Open();
                return Read(io, LoadDefinition());
            });
        }
        catch (Exception e) { result = new Report(); result.errors.Add(e.Message); }
        finally
        {
            // Unhold runs for every player, including ones whose Hold failed or was never reached.
            foreach (var h in held) h.Player.Unhold();
            running = false;
        }
        var text = Text(result);
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldera");
            Directory.CreateDirectory(folder);
            // Sub-second ticks keep repeated runs from overwriting earlier reports.
            var basePath = Path.Combine(folder, "ex60-diag-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff"));
            File.WriteAllText(basePath + ".json", JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            File.WriteAllText(basePath + ".txt", text, Encoding.UTF8);
            // The path prefix is added only when both files were written.
            text = basePath + ".{json,txt}\r\n" + text;
        }
        catch (Exception e) { text += "\r\n" + e.Message; }
        using var form = new Form { Text = L10n.L("EX60 诊断（只读）…"), Width = 850, Height = 650 };
        var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false, Text = text };
        var copy = new Button { Text = L10n.L("复制"), Dock = DockStyle.Bottom };
        copy.Click += (_, _) => Clipboard.SetText(box.Text);
        form.Controls.Add(box);
        form.Controls.Add(copy);
        form.ShowDialog();
    }


    internal record Key(int row, int col, string name);


    internal record Switch(int id, string name);


    internal record Definition(string source, int precisionDigits, int scale, string[] knownFirmware, Key[] keys, Switch[] switches);


    internal record Packet(int sequence, string time, string direction, int reportId, int length, string hex);


    internal record Value(int raw, int? precisionDigits, int? scale, double? mm);


    internal record KeyData(int row, int col, string name, int switchId, string? switchName, int rtEnabled, Value topDeadZone, Value apc, Value rtPress, Value rtRelease, Value bottomDeadZone);


    internal sealed class Report
    {
        public string? firmware { get; set; }
        public string? hardware { get; set; }
        public int? profile { get; set; }
        public string? definitionSource { get; set; }
        public string time { get; set; } = DateTimeOffset.Now.ToString("O");
        public string status { get; set; } = "无法确认";
        public List<KeyData> keys { get; } = [];
        public List<Packet> packets { get; } = [];
        public List<string> errors { get; } = [];
    }
}

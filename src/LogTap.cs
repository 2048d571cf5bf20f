using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>
/// 把主程序的诊断日志变成灯光体检记录，不用各 Runner 改一行。
/// 日志现成就有时间戳、[标签] 和 "0.3 秒"，只要按已有标签匹配就行。
/// </summary>
internal static class LogTap {
    private static string Path0 => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Peldera", "lights.log");

    private static long pos = -1;                                 // -1 = 第一次跳到文件尾
    private static byte[] partial = [];
    private static readonly Regex tsRe = new(@"^\[(\d\d)-(\d\d) (\d\d):(\d\d):(\d\d)\]\s*", RegexOptions.Compiled);
    private static readonly Regex tagRe = new(@"\[([^\]\s]+)\]", RegexOptions.Compiled);
    private static readonly Regex durRe = new(@"(?:停发?|歇|持续|隔了|用了|卡了)\s*([0-9.]+)\s*(ms|秒)", RegexOptions.Compiled);

    /// <summary>这些行是状态进出、正常重连和汇总；记进去只会把健康判断带偏。</summary>
    private static readonly string[] skips = [
        // 汇总 / 统计
        "统计", "汇总", "帧/秒", "已打开", "已连上", "恢复", "接着推", "重连成功", "重新连上",
        // 状态迁移
        "补一帧", "暂停发送", "闲置", "游戏降载", "[睡眠]", "睡眠", "[按键]",
    ];
    private static readonly Regex countRe = new(@"\d+ 秒 \d+ 帧", RegexOptions.Compiled);

    // (必含词, 问题)。按顺序匹配，第一条命中的生效。
    private static readonly (string[] ids, string text)[] rules = [
        (["带宽"], "USB 带宽被占（写入超时）"),
        (["已取消"], "固件忙，写入超时（已取消）"),
        (["占用"], "接口被别的程序占用"),
        (["打不开"], "打不开灯光接口"),
        (["限速线", "跳帧"], "限速线跳帧"),
        (["按键事件晚了"], "按键事件被系统拖慢"),

        (["没返回"], "写入卡住（已重开接口）"),
        (["两帧隔了", "播放线程一圈", "卡住"], "灯效线程被卡住（抢不到 CPU）"),
        (["超时"], "写入超时（键盘没回应）"),
        (["掉线", "拔线", "不见了", "结束了会话"], "键盘掉线，重连中"),
        (["发送失败", "发送开始失败", "写失败", "断开重连", "重连", "重开"], "发送失败，重连接口"),

        (["出错"], "灯光通道出错"),   // 放最后
    ];

    public static void Start() {
        if (th != null) return;
        // The lock is checked twice, so concurrent first calls start only one reader thread.
        lock (typeof(LogTap)) {
            if (th != null) return;
            th = new Thread(Loop) { IsBackground = true, Name = "peldera.logtap", Priority = ThreadPriority.BelowNormal };
            th.Start();
        }
    }

    private static Thread? th;

    private static void Loop() {
        while (true) {
            Thread.Sleep(1000);
            // Any failure in a poll is swallowed and retried a second later. If it fails before
            // the read, pos stays where it was.
            try { Poll(); } catch { }
        }
    }

    private static void Poll() {
        var p = Path0;
        // While the file is missing, pos is reset to 0 so a newly created log is read from its
        // start.
        if (!File.Exists(p)) { pos = 0; return; }

        var running = FrameStats.All.Where(s => s.CurMode != FrameStats.Mode.Stopped).ToArray();
        var len = new FileInfo(p).Length;
        // 刚启动或灯光没在跑：跳到尾巴，老日志不往报告里灌。
        if (pos < 0 || running.Length == 0) { pos = len; partial = []; return; }
        // 文件变短（轮转或截断）：从头读。
        if (len < pos) { pos = 0; partial = []; }
        if (len == pos) return;
        // 一次最多读尾部这么多，积压太多时跳过前面的部分。
        const int MaxRead = 256 * 1024;
        var toRead = Math.Min(len - pos, MaxRead);
        // If the backlog is over 256 KiB, only the newest 262144 bytes are read. For example, with
        // pos 0 and len 400000, reading starts at 137856.
        if (len - pos > toRead) pos = len - toRead;

        byte[] chunk;
        int lastNl;
        using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read,
                                       FileShare.ReadWrite | FileShare.Delete)) {
            fs.Seek(pos, SeekOrigin.Begin);
            chunk = new byte[toRead];
            var got = 0;
            while (got < toRead) {
                var n = fs.Read(chunk, got, (int)toRead - got);
                if (n <= 0) break;
                got += n;
            }
            // A short read trims the chunk, so pos advances only by the bytes actually read.
            if (got < toRead) Array.Resize(ref chunk, got);
        }
        pos += chunk.Length;

        // Byte 0x0A never appears inside a multi-byte UTF-8 character, so cutting at the last
        // newline keeps every character whole.
        lastNl = Array.LastIndexOf(chunk, (byte)'\n');
        if (lastNl < 0) {
            partial = Concat(partial, chunk);
            // A run of more than 64 KiB with no newline is dropped instead of kept in memory.
            if (partial.Length > 64 * 1024) partial = [];      // 没有换行的怪东西别攒内存
            return;
        }

        // 截在换行处再解码：读窗口末尾可能有半截 UTF-8 字符。
        var text = Encoding.UTF8.GetString(Concat(partial, chunk.AsSpan(0, lastNl).ToArray()));
        partial = chunk.AsSpan(lastNl + 1).ToArray();          // 最后的半行留到下一轮

        foreach (var line in text.Split('\n'))
            Feed(line.TrimEnd('\r'), running);
    }

    private static byte[] Concat(byte[] a, byte[] b) {
        if (a.Length == 0) return b;
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }

    public static string? Classify(string s) {
        if (s.Contains("[电量]")) return null;
        // These two are checked before the skip list, so they are reported even when the line also
        // holds a skip word.
        if (s.Contains("丢一帧(没回包)")) return "丢一帧(没回包)";
        if (s.Contains("灯光写入一直超时")) return "写入超时（检查有线档或 USB 带宽）";
        if (skips.Any(s.Contains)) return null;
        if (countRe.IsMatch(s)) return null;         // "断了 12 秒 30 帧" 这类按秒汇总
        if (s.Contains("[卡顿]") && (s.Contains("主线程") || s.Contains("改键") || s.Contains("写系统"))) return null;
        // "已停发"行只有带"出错"时才算问题。
        if (s.Contains("已停发") && !s.Contains("出错")) return null;
        if (s.Contains("接口占用]")) return null;

        // Order matters. "带宽" and "已取消" must win over the generic "超时", and "出错" catches only what
        // nothing else matched.
        foreach (var (ids, text) in rules)
            if (ids.Any(s.Contains)) return text;
        return null;
    }

    /// "0.5 秒" → 0.5，"240 ms" → 0.24；没有持续时间就是 null（瞬时事件）。
    public static double? Duration(string s) {
        var m = durRe.Match(s);
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var v)) return null;
        // "240 ms" gives 0.24. Only the first duration phrase in the line counts.
        return m.Groups[2].Value == "ms" ? v / 1000 : v;
    }

    private static void Feed(string line, FrameStats[] running) {
        if (line.Length == 0) return;
        var what = Classify(line);
        if (what == null) return;

        // If there is no timestamp, or it does not parse (such as 02-30), the current time is
        // used.
        double t = Now.Seconds;
        var body = line;
        var ts = tsRe.Match(line);
        if (ts.Success) {
            body = line[ts.Length..];
            try {
                var day = DateTime.Now;
                var mo = int.Parse(ts.Groups[1].Value); var dd = int.Parse(ts.Groups[2].Value);
                var dt = new DateTime(day.Year, mo, dd, int.Parse(ts.Groups[3].Value),
                                      int.Parse(ts.Groups[4].Value), int.Parse(ts.Groups[5].Value),
                                      DateTimeKind.Local);
                // The stamp has no year. A 12-31 line read on 01-01 would land almost a year
                // ahead, so it moves back one year.
                if (dt > day.AddDays(1)) dt = dt.AddYears(-1);
                t = new DateTimeOffset(dt).ToUnixTimeMilliseconds() / 1000.0;
            } catch { }
        }

        var m = tagRe.Match(body);
        var tag = m.Success ? m.Groups[1].Value : null;

        // 先找 tag 与 id 完全相同的；没有再按前缀关系（任一方向）放行。
        var hit = running.Where(s => tag == s.BoardId).ToList();
        if (hit.Count == 0 && tag != null)
            hit = running.Where(s => tag.StartsWith(s.BoardId, StringComparison.Ordinal)
                                  || s.BoardId.StartsWith(tag, StringComparison.Ordinal)).ToList();
        // 没有匹配的中括号：按整词在正文里找 id。
        if (hit.Count == 0) hit = running.Where(s => WordHit(body, s.BoardId)).ToList();
        // 名字对不上但只在跑一块板时照样记。
        if (hit.Count == 0 && running.Length == 1) hit.Add(running[0]);

        var found = Duration(body);
        foreach (var s in hit)
            s.FromLog(t, what, found, body.Trim());
    }

    /// 整词匹配：前后都不能是 [a-z0-9-]，避免部分匹配把超集误识。
    private static bool WordHit(string text, string id) {
        // The search restarts at i + 1, so overlapping occurrences are still tried.
        for (var i = text.IndexOf(id, StringComparison.Ordinal); i >= 0; i = text.IndexOf(id, i + 1, StringComparison.Ordinal)) {
            var okB = i == 0 || !IsIdChar(text[i - 1]);
            var okA = i + id.Length >= text.Length || !IsIdChar(text[i + id.Length]);
            if (okB && okA) return true;
        }
        return false;
    }

    /// <summary>
    /// Only lowercase ASCII counts as part of an id, so an uppercase letter next to a match counts
    /// as a boundary.
    /// </summary>
    private static bool IsIdChar(char c) => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-';
}

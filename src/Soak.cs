/*
 * Runs a timed, multithreaded stress test of LightPlayer without hardware and returns 0 on a pass
 * or 1 on a failure. Three players get boards whose links are FakeLink instances. Four reader
 * threads poll frame and status properties, one thread calls Shutdown at random, and the calling
 * thread changes effects and settings at random until the deadline. Exceptions caught on any
 * thread go into one shared counter, and only the first one's text is kept. A pass needs no new
 * CrashGuard entries, no caught errors, and at least one frame on every fake link. The report is
 * appended to two log files.
 */
namespace DeviceBattery;

/// <summary>
/// 没插键盘也能跑的稳定性自测:造三个用假连接的 LightPlayer,四个线程跨线程读预览和状态,
/// 一个线程不停地 Shutdown(),主线程随机切效果和参数,
/// 看有没有线程出错、有没有新的崩溃记录、每条连接是不是都发过帧。
/// </summary>
internal static class Soak
{
    public static int Run(int seconds)
    {
        // Taking a baseline means only crashes recorded during this run count against it.
        var baseline = CrashGuard.Count;
        var links = new List<FakeLink>();
        var players = Enumerable.Range(0, 3).Select(i =>
        {
            var board = new Board
            {
                Id = "soak" + i, Title = "soak" + i, P = $"lights.soak{i}.", DeviceTag = "",
                Keys = KeyMap.K99, Present = () => true,          // 设备一直说在线,Send 走的是下面的假连接
            };
            var link = new FakeLink();
            links.Add(link);
            // Each factory always returns the same fake link, so frame and release counts add up
            // per player even if the player rebuilds its link.
            board.MakeLink = () => link;
            return new LightPlayer(board, default);
        }).ToArray();

        var all = ReactiveEffect.All;
        var overs = ReactiveEffect.Overlays;
        var end = DateTime.UtcNow.AddSeconds(seconds);
        long reads = 0, ops = 0;
        int readerErrors = 0; string? firstReaderError = null;
        var readers = Enumerable.Range(0, 4).Select(i => new Thread(() =>
        {
            // Each reader is seeded with its index, so its sequence of picks repeats between runs
            // even though thread timing does not.
            var rnd = new Random(i);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    var p = players[rnd.Next(players.Length)];
                    var frame = p.LastSent;                    // 跨线程读同一个 byte[]
                    // The string is thrown away; all that matters is whether serialising or
                    // summing the shared array throws.
                    Convert.ToBase64String(frame);             // dashboard /status 的序列化体
                    int sum = 0;
                    foreach (var b in frame) sum += b;
                    _ = p.StatusLine; _ = p.CurrentName; _ = p.CurrentOverlay?.Name;
                    _ = p.Playing; _ = p.IdlePaused; _ = p.LastSentAt;
                    // About one read in 50 also renders a demo frame of a random effect on the
                    // calling thread.
                    if (rnd.Next(50) == 0) all[rnd.Next(all.Length)].DemoFrame(KeyMap.K99);
                    Interlocked.Increment(ref reads);
                }
                catch (Exception e) { if (Interlocked.Increment(ref readerErrors) == 1) firstReaderError = e.ToString(); }
                Thread.Sleep(rnd.Next(3));
            }
        }) { IsBackground = true, Name = "soak.read" + i }).ToList();
        readers.ForEach(t => t.Start());

        // 另一个线程不停地 Shutdown()
        var releaser = new Thread(() =>
        {
            var rnd = new Random(9);
            while (DateTime.UtcNow < end)
            {
                try { players[rnd.Next(players.Length)].Shutdown(); }
                catch (Exception e) { if (Interlocked.Increment(ref readerErrors) == 1) firstReaderError = e.ToString(); }
                // Shutdown is called every 200–799 ms on a random player.
                Thread.Sleep(rnd.Next(200, 800));
            }
        }) { IsBackground = true, Name = "soak.release" };
        releaser.Start();

        var rng = new Random(42);
        while (DateTime.UtcNow < end)
        {
            try
            {
                var p = players[rng.Next(players.Length)];
                // Next(12) picks cases 0–11, so cases 0–3 make Play come up in about a third of
                // operations.
                switch (rng.Next(12))
                {
                    case 0: case 1: case 2: case 3: p.Play(all[rng.Next(all.Length)]); break;
                    // The overlay is cleared one time in three; otherwise a random overlay is set.
                    case 4: p.SetOverlay(rng.Next(3) == 0 ? null : overs[rng.Next(overs.Length)]); break;
                    // Speed falls in 0.2–3.2 and brightness in 0.05–1.05.
                    case 5: p.Speed = .2 + rng.NextDouble() * 3; p.Brightness = .05 + rng.NextDouble(); break;
                    case 6: p.OverlayOnly = !p.OverlayOnly; break;
                    case 7: p.Wake(); break;
                    case 8: p.Stop(); break;
                    case 9: p.KeyRampOn = !p.KeyRampOn; p.KeyRise = rng.NextDouble(); p.KeyFall = rng.NextDouble(); break;
                    case 10: p.OverlayColor = rng.Next(2) != 0 ? new RGB(rng.NextDouble(), rng.NextDouble(), rng.NextDouble()) : null; p.OvFollow = rng.Next(2) == 0; break;
                    case 11: p.Retransform(new(rng.Next(2) == 0, rng.Next(2) == 0, rng.Next(2) == 0)); break;
                }
                // Only this thread touches ops, so a plain increment is enough.
                ops++;
            }
            catch (Exception e) { if (Interlocked.Increment(ref readerErrors) == 1) firstReaderError = e.ToString(); }
            Thread.Sleep(rng.Next(1, 30));
        }

        // Each join waits at most 2 seconds, and the threads are background threads, so a stuck
        // one cannot keep the process alive.
        readers.ForEach(t => t.Join(2000));
        releaser.Join(2000);
        foreach (var p in players) p.Stop();
        Thread.Sleep(300);                                     // 让最后一下 Send 走完

        var crashes = CrashGuard.Count - baseline;
        // Frames > 0 on every link shows that each player actually reached Send during the run.
        var pass = crashes == 0 && readerErrors == 0 && links.All(l => l.Frames > 0);
        var report = $"[{DateTime.Now:MM-dd HH:mm:ss}] 稳定性自测 {seconds} 秒:"
                     + $"{(pass ? "通过" : "没通过")} · 发帧 {string.Join("/", links.Select(l => l.Frames))} · Release {links.Sum(l => l.Releases)} 次 · 读预览 {reads} 次 · 操作 {ops} 次 · 「[崩溃]」记录 {crashes} 条 · 读的一侧出错 {readerErrors} 次"
                     + (firstReaderError != null ? "\n第一处出错:" + firstReaderError : "") + "\n";

        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "soak.log"), report);
            File.AppendAllText(Path.Combine(dir, "lights.log"), "[soak] " + report);
        }
        catch { }
        return pass ? 0 : 1;
    }

    private sealed class FakeLink : IFrameLink
    {
        public long Frames, Releases;
        private readonly Random rnd = new();
        public bool Connected => true;
        public int FrameMs => 5;
        public bool Send(byte[] rgb)
        {
            Interlocked.Increment(ref Frames);
            // Every frame must be 32 × 12 = 384 bytes; any other length throws inside the player's
            // send path.
            if (rgb.Length != 32 * 12) throw new InvalidOperationException("帧长度不对:" + rgb.Length);
            // Random is shared by every caller of Send, so access to it is locked.
            int r; lock (rnd) r = rnd.Next(1000);
            if (r < 5) Thread.Sleep(60);
            // r below 5 (0.5%) adds a 60 ms stall, and r below 10 (1%) reports failure, so a
            // stalled send always fails as well. For example, r = 7 returns false without
            // sleeping.
            return r >= 10;
        }
        /// <summary>
        /// Release counts the call and sleeps 1 ms to stretch the window in which it overlaps other
        /// threads.
        /// </summary>
        public void Release() { Interlocked.Increment(ref Releases); Thread.Sleep(1); }
    }
}

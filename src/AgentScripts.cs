using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DeviceBattery;

internal static class AgentScripts
{
       static readonly object Sync = new();
       static readonly Dictionary<string, Session> Sessions = [];
       /// <summary>
       /// A single background thread drains this queue, so jobs and queued disposals run one at a
       /// time, in order.
       /// </summary>
       static readonly BlockingCollection<Action> Jobs = [];
       /// <summary>
       /// Starts at -1 so the first job always resets spent. tick and spent are only touched on the
       /// worker thread.
       /// </summary>
       static int tick = -1;
       static double spent;
       static readonly string Bootstrap = Load();
       static Action<string>? onNotice;
       internal static Action<string>? OnNotice
       {
              get => onNotice;
              set
              {
                     onNotice = value;
                     var has = HasScripts;
                     if (has != null) Task.Run(() => { try { if (has()) AgentScriptProcess.Prewarm(); } catch { } });
              }
       }
       internal static Func<bool>? HasScripts;
       internal const double WarmSeconds = 1;
       internal const double WarmBudget = .05;

       static readonly System.Threading.Timer Reaper = new(_ =>
       {
              // Every 250 ms, sessions that are not busy and have not been seen for over 0.5 s are
              // removed; their disposal runs on the worker.
              lock (Sync)
                     foreach (var stale in Sessions.Where(p => !p.Value.Busy && Clock - p.Value.Seen > .5).Select(p => p.Key).ToArray())
                     {
                            var old = Sessions[stale]; Sessions.Remove(stale); Jobs.Add(old.Dispose);
                     }
       }, null, 1000, 250);

       static AgentScripts()
       {
              new Thread(() =>
              {
                     // A throwing job must not end the only worker thread.
                     foreach (var job in Jobs.GetConsumingEnumerable()) { try { job(); } catch { } }
              })
              { IsBackground = true, Name = "Peldera Agent FX", Priority = ThreadPriority.AboveNormal }.Start();
       }
       static string Load()
       {
              using var source = typeof(AgentScripts).Assembly.GetManifestResourceStream("fx.script-sandbox.js")!;
              using var reader = new StreamReader(source);
              return reader.ReadToEnd();
       }
       static double Clock => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
       /// <summary>
       /// Without an instance id, effects with the same code share sessions.
       /// </summary>
       static string Identity(JsonObject fx) => FxRuntime.S(fx, "x-instance-id", FxRuntime.S(fx, "code"));

       internal static string Status(JsonObject fx)
       {
              lock (Sync) return Sessions.FirstOrDefault(p => p.Key.StartsWith(Identity(fx) + "|", StringComparison.Ordinal)).Value?.Notice ?? "";
       }

       internal static string SlowDetail(JsonObject fx)
       {
              lock (Sync)
                     return Sessions.Where(p => p.Key.StartsWith(Identity(fx) + "|", StringComparison.Ordinal))
                            .Select(p => p.Value.Detail)
                            .FirstOrDefault(d => d.Length > 0) ?? "";
       }

       internal static bool Ready(JsonObject fx)
       {
              lock (Sync) return Sessions.Any(p => p.Key.StartsWith(Identity(fx) + "|", StringComparison.Ordinal)
                     && p.Value.Bytes.Length > 0 && p.Value.Errors == 0 && !p.Value.Stopped);
       }

       /// <summary>
       /// Returns -1 for failed, stopped, or 3 or more overruns; 1 once output exists; otherwise 0.
       /// Only sessions of the calling thread count.
       /// </summary>
       internal static int StateHere(JsonObject fx)
       {
              var prefix = Identity(fx) + "|" + (Thread.CurrentThread.Name ?? Environment.CurrentManagedThreadId.ToString()) + "|";
              lock (Sync)
              {
                     var values = Sessions.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(kv => kv.Value).ToArray();
                     if (values.Any(v => v.Errors > 0 || v.Stopped || v.Overruns >= 3)) return -1;
                     return values.Any(v => v.Bytes.Length > 0) ? 1 : 0;
              }
       }

       internal static void Reset(string? scope = null, string? identity = null)
       {
              lock (Sync)
              {
                     // A scope matches the thread segment of the key exactly, or when followed by
                     // "~". A null filter matches everything.
                     var keys = Sessions.Keys.Where(k => (scope == null || k.Contains("|" + scope + "|", StringComparison.Ordinal)
                            || k.Contains("|" + scope + "~", StringComparison.Ordinal))
                            && (identity == null || k.StartsWith(identity + "|", StringComparison.Ordinal))).ToArray();
                     // Cancelled is set first, so a job already queued for this session returns
                     // without running.
                     foreach (var old in keys.Select(k => Sessions[k]).ToArray()) { old.Cancelled = true; old.Dispose(); }
                     foreach (var key in keys) Sessions.Remove(key);
              }
       }

       /// <summary>
       /// Never waits for the script. It returns the last finished bytes and queues at most one job
       /// per session.
       /// </summary>
       internal static byte[]? Frame(JsonObject fx, FxRuntime.Layout layout, double now,
              JsonObject inputs, JsonObject opts)
       {
              AgentScriptProcess.Touch();
              var stamp = Clock;
              var key = Identity(fx) + "|" + (Thread.CurrentThread.Name ?? Environment.CurrentManagedThreadId.ToString()) +
                     "|led:" + opts.ContainsKey("ledDy") +
                     "|" + string.Join(",", layout.Keys.Select(k => $"{k.Code}:{k.X}:{k.Y}"));
              Session? session;
              byte[] rgb;
              lock (Sync)
              {
                     foreach (var stale in Sessions.Where(p => stamp - p.Value.Seen > .5 && !p.Value.Busy).Select(p => p.Key).ToArray())
                     { var old = Sessions[stale]; Jobs.Add(old.Dispose); Sessions.Remove(stale); }
                     if (!Sessions.TryGetValue(key, out session)) Sessions[key] = session = new();
                     session.Group = Identity(fx);
                     session.Seen = stamp;
                     var count = layout.Keys.Length * 3;
                     var led = opts.ContainsKey("ledDy");
                     // In per-LED rows the bytes are snapshotted once per parent frame time,
                     // so both rows of one frame are taken from the same result.
                     if (led && session.FrameTime != now) { session.FrameTime = now; session.FrameBytes = session.Bytes; }
                     var all = led ? session.FrameBytes : session.Bytes;
                     // Stored bytes whose length does not fit the current layout yield a black
                     // frame. In per-LED mode the buffer holds two rows: with 87 keys, count is
                     // 261, the buffer is 522, and ledDy > 0 takes bytes 261 to 521.
                     rgb = all.Length == count * (led ? 2 : 1)
                           ? all.Skip(led && FxRuntime.N(opts, "ledDy", 0) > 0 ? count : 0).Take(count).ToArray()
                           : new byte[count];
                     if (session.Busy || session.Stopped || stamp - session.Last < session.Interval) return rgb;
                     // Busy is set under the lock so the stale sweeps skip this session while its
                     // job is queued or running.
                     session.Busy = true; session.Last = stamp;
              }
              var code = FxRuntime.S(fx, "code");
              Jobs.Add(() =>
              {
                     try
                     {
                            if (session.Cancelled) return;
                            var prepared = AgentScriptDocument.Inputs(fx, layout, now, inputs, opts,
                                   Math.Round(1 / session.Interval), session.Seed);
                            // Numbers 1/30 s slots. The modulo keeps the cast in int range. A new
                            // slot resets the spent time that all sessions share.
                            var tickNo = (int)((Clock * 30) % int.MaxValue);
                            if (tickNo != tick) { tick = tickNo; spent = 0; }
                            bool warm = Clock < session.WarmUntil;
                            // Examples: an interval of 1/30 s gives 8 ms, 0.05 s gives 12 ms, and
                            // 1/15 s gives 16 ms.
                            var target = FrameBudget(session.Interval);
                            var allowance = Math.Max(0, target - spent);
                            // When other sessions have used up this slot, the frame is skipped
                            // without counting an overrun. Last stays set, so the next try comes
                            // one Interval later.
                            if (!warm && allowance < .001) { lock (Sync) session.Busy = false; return; }
                            if (warm) allowance = Math.Max(allowance, WarmBudget);
                            if (session.Core == null)
                            {
                                   // A rebuilt child has no layout cache even when this session does.
                                   // Force a single full payload for the first frame of each generation;
                                   // repeated same-layout frames immediately return to the light path.
                                   session.SentLayout = null;
                                   session.Core = new(code, Bootstrap);
                                   if (session.Cancelled) { session.Dispose(); return; }
                                   if (session.Core.Failed) { Finish(session, null, session.Core.Category); return; }
                                   if (session.Core.Prepare(prepared.Full)) session.SentLayout = prepared.Layout;
                                   else if (session.Core.Failed) { Finish(session, null, session.Core.Category); return; }
                                   if (session.Core.Run(session.SentLayout == null ? prepared.Full : prepared.Light, true, 0.004) == null)
                                   { Finish(session, null, session.Core.Category); return; }
                                   session.SentLayout = prepared.Layout;
                                   // Only a session's first core gets the one-second warm-up with
                                   // at least a 50 ms allowance.
                                   if (session.FrameNo == 0) { session.WarmUntil = Clock + 1; warm = true; allowance = Math.Max(allowance, WarmBudget); }
                            }
                            var req = session.SentLayout == prepared.Layout ? prepared.Light : prepared.Full;
                            var stopwatch = Stopwatch.GetTimestamp();
                            var next = session.Core.Run(req, false, allowance);
                            var usedFrame = Stopwatch.GetElapsedTime(stopwatch).TotalSeconds;
                            spent += usedFrame;
                            session.FrameNo++;
                            session.LastBudgetMs = allowance * 1000;
                            if (next != null) { session.SentLayout = prepared.Layout; session.LastOkMs = usedFrame * 1000; }
                            else if (warm && session.Core.Category == 3 && !session.Core.Failed)
                            { lock (Sync) { session.Busy = false; session.Last = 0; } return; }
                            Finish(session, next, session.Core.Category);
                     }
                     catch { Finish(session, null, 1); }
              });
              return rgb;
       }

       internal static double FrameBudget(double interval) =>
              0.008 * Math.Clamp(interval * 30, 1, 2);

       static void Finish(Session session, byte[]? bytes, int category)
       {
              string? notice = null;
              lock (Sync)
              {
                     session.Busy = false;
                     // Busy is cleared even for a cancelled session.
                     if (session.Cancelled) return;
                     var error = "";
                     if (bytes == null || category != 0)
                     {
                            if (category != 3)
                            {
                                   // Errors blank the output and restart smoothing. Overruns keep
                                   // the last bytes.
                                   session.Bytes = new byte[session.Bytes.Length];
                                   session.Smooth = [];
                            }
                            // Dropping a failed core makes the next job build a fresh one.
                            if (session.Core?.Failed == true) session.Dispose();
                            if (category == 3)
                            {
                                   session.Last = 0; session.Overruns++;
                                   if (session.Overruns >= 3)
                                   {
                                          // Repeated overruns: slow the whole group down.
                                          var interval = session.Overruns >= 6 ? 1 / 15.0 : WarmBudget;
                                          foreach (var item in Sessions.Values.Where(x => x.Group == session.Group))
                                                item.Interval = Math.Max(item.Interval, interval);
                                          error = "脚本已自动降帧";
                                   }
                                   if (session.Overruns >= 9)
                                   {
                                          session.Stopped = true;
                                          error = "脚本太慢";
                                          // Detail is "frame|budget ms|last good ms", with -1 when
                                          // no frame has succeeded yet.
                                          session.Detail = FormattableString.Invariant($"{session.FrameNo}|{Math.Round(session.LastBudgetMs, 1)}|{(session.LastOkMs > 0 ? Math.Round(session.LastOkMs, 1) : -1)}");
                                   }
                            }
                            else
                            {
                                   session.Errors++;
                                   error = $"脚本运行错误 [{category}] (0:0)";
                                   // Three errors in a row stop the session; any success resets
                                   // both counters.
                                   if (session.Errors >= 3) session.Stopped = true;
                            }
                     }
                     else
                     {
                            session.Errors = 0; session.Overruns = 0;
                            // A new length restarts smoothing from zero, so the output fades in
                            // from black.
                            if (session.Smooth.Length != bytes.Length) session.Smooth = new double[bytes.Length];
                            // Limits how far each channel moves per frame. At 1/30 s the step is
                            // 21.25, so a swing from 0 to 255 takes 12 frames.
                            var maxStep = 255 * 2.5 * session.Interval;
                            for (int i = 0; i < bytes.Length; i++)
                            {
                                   double delta = bytes[i] - session.Smooth[i];
                                   session.Smooth[i] += Math.Clamp(delta, -maxStep, maxStep);
                            }
                            session.Bytes = session.Smooth.Select(v => (byte)Math.Clamp(Math.Round(v), 0, 255)).ToArray();
                            double luminance = 0;
                            for (int i = 0; i + 2 < bytes.Length; i += 3) luminance += bytes[i] * .299 + bytes[i + 1] * .587 + bytes[i + 2] * .114;
                            var mean = luminance / Math.Max(1, bytes.Length / 3) / 255;
                            // Hysteresis: the level changes only above 0.75 or below 0.25. The
                            // initial -1 keeps the first reading from counting as a flip.
                            var level = mean > .75 ? 1 : mean < .25 ? 0 : session.Level;
                            var stamp = Clock;
                            if (session.Level >= 0 && level != session.Level) session.Flips.Add(stamp);
                            session.Level = level; session.Flips.RemoveAll(t => stamp - t > 1);
                            // More than 6 flips within one second only raises the notice; the step
                            // limit above applies either way.
                            if (session.Flips.Count > 6) error = "已平滑快速明暗变化";
                     }
                     if (session.Stopped) { session.Dispose(); session.Bytes = new byte[session.Bytes.Length]; }
                     // A notice is raised only when it changes, and outside the lock so handlers
                     // can call back in.
                     if (error.Length > 0 && error != session.Notice) { session.Notice = error; notice = error; }
              }
              if (notice != null) OnNotice?.Invoke(notice);
       }

       sealed class Session : IDisposable
       {
              internal AgentScriptProcess? Core;
              internal double Seen;
              internal double Last;
              internal bool Busy;
              internal bool Stopped;
              internal volatile bool Cancelled;
              internal int Errors;
              internal int Overruns;
              internal string? SentLayout;
              internal int FrameNo;
              internal double WarmUntil;
              internal double LastOkMs;
              internal double LastBudgetMs;
              /// <summary>
              /// Negative infinity makes the first per-LED frame always take a snapshot.
              /// </summary>
              internal double FrameTime = double.NegativeInfinity;
              internal byte[] FrameBytes = [];
              internal byte[] Bytes = [];
              internal double[] Smooth = [];
              internal double Interval = 1 / 30.0;
              internal int Level = -1;
              internal List<double> Flips = [];
              internal string Notice = "";
              internal string Group = "";
              internal string Detail = "";
              /// <summary>
              /// A seed from 1 to 4294967295.
              /// </summary>
              internal readonly long Seed = Random.Shared.NextInt64(1, 4294967296);
              public void Dispose() { Core?.Dispose(); Core = null; }
       }
}

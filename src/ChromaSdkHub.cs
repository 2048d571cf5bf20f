using System;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// Shares one Chroma session among named owners. The session lives while any owner holds it, and a
/// background thread handles retries, pending frames, resends and heartbeats. All state is guarded
/// by gate.
/// </summary>
internal sealed class ChromaSdkHub : IDisposable
    {
        readonly object gate = new();
        readonly System.Collections.Generic.HashSet<string> owners = new(StringComparer.OrdinalIgnoreCase);
        readonly Func<ChromaSdkLink> make;

        ChromaSdkLink? link;
        Thread? loop;
        volatile bool running;
        /// <summary>
        /// Starts far below any TickCount64 value, so the first retry and put are not throttled,
        /// and Now minus these stays in range.
        /// </summary>
        long lastBeat, lastTry = -4611686018427387904L, lastPut = -4611686018427387904L, lastResend = -4611686018427387904L, registeredAt;
        string? pending;
        string? last;                // 上一帧 JSON(相同就不发)
        byte[]? lastRgb;
        (int slot, int rz)[]? lastMap;
        bool keyMode = true;

        // ---- 可调 ----
        public int MinFrameMs      = 33;            // 约 30 fps
        public int HeartbeatMs     = 1000;
        public int RetryMs         = 1000;
        public int DisabledRecheckMs = 10000;       // 被禁用后的复查周期(用户开回去能很快恢复)
        public int LoopMs          = 50;
        // 注册后的这段时间内发帧连不上先把帧暂存,之后重试;过了这段时间仍连不上,再判会话丢了。
        public int WarmupMs        = 2000;

        // ---- 输出 ----
        public Action<string>? Log;
        public Func<bool>? CanConnect;               // 返回 false 时不主动尝试
        public event Action? Changed;                // 用于向 UI 推送状态
        public St State { get; private set; }
        public int LastResult { get; private set; }
        public int Registrations { get; private set; }

        public enum St { Off, Ready, Disabled, Unavailable }
        static long Now => Environment.TickCount64;

        public ChromaSdkHub(Func<ChromaSdkLink> make) { this.make = make; }

        // ---- 日志 / 状态 ----
        void Say(string s) { try { Log?.Invoke(s); } catch { } }
        void SetState(St s, int result)
        {
            bool changed = s != State;
            State = s;
            LastResult = result;
            if (changed)
            {
                Say($"Chroma 会话状态 → {s}(结果码 {result})");
                // 向 UI 推送(只在真变化时触发)
                try { Changed?.Invoke(); } catch { }
            }
        }

        // ---- 所有权 ----
        public bool Acquire(string owner) { lock (gate) { owners.Add(owner); StartLoop(); } return Ensure(); }
        public bool Has(string owner) { lock (gate) return owners.Contains(owner); }
        // ---- 会话 ----
        public bool Ensure()
        {
            lock (gate)
            {
                if (owners.Count == 0) return false;
                // With a live session, only report the state; no re-registration.
                if (link?.Uri != null) return State == St.Ready;
                // The RetryMs backoff is shared by calls from Put and from Loop.
                if (Now - lastTry < RetryMs) return false;
                lastTry = Now;
                if (CanConnect != null && !CanConnect()) { SetState(St.Unavailable, -1); return false; }

                // Reuses the link object. Lost disposes and nulls it, so a new one is made after
                // that.
                link ??= make();
                int r = link.Register("Peldera", "Peldera keyboard lighting");
                if (r == 0)
                {
                    Registrations++;
                    registeredAt = Now;
                    lastBeat = Now;
                    // Every new session tries the per-key effect first.
                    keyMode = true;
                    Say($"已注册为 Chroma 应用(会话 {link.SessionId},{link.Uri})");
                    SetState(St.Ready, r);
                    // Replays the last frame right after registering, ignoring MinFrameMs.
                    if (lastRgb != null) PutNow(ChromaKeyGrid.Json(lastRgb, lastMap!, keyMode), true);
                    return State == St.Ready;
                }
                // Result 4309 means Disabled, anything else Unavailable. Without a session, Loop
                // keeps calling Ensure, throttled by RetryMs.
                SetState(r == 4309 ? St.Disabled : St.Unavailable, r);
                return false;
            }
        }

        // ---- 发一帧 ----
        public bool Put(byte[] rgb, (int slot, int rz)[] map, bool force = false)
        {
            lock (gate)
            {
                // The copy lets the caller reuse its buffer. map is kept by reference.
                lastRgb = (byte[])rgb.Clone();
                lastMap = map;
                if (link?.Uri == null && !Ensure()) return false;
                string json = ChromaKeyGrid.Json(rgb, map, keyMode);
                // 内容没变且没到保活周期:不发。
                if (!force && json == last && Now - lastPut < 2000) return State == St.Ready;
                // Too soon: only the newest frame is kept, and Loop sends it later.
                if (Now - lastPut < MinFrameMs) { pending = json; return State == St.Ready; }
                PutNow(json, false);
                return State == St.Ready;
            }
        }

        // 清掉上一帧记录,让后台循环把当前帧再送一次
        public void Resend()
        {
            lock (gate) { last = null; lastResend = Now; }
        }

        void PutNow(string json, bool afterRegister)
        {
            pending = null;
            lastPut = Now;
            // Runs with gate held, so this HTTP call blocks other callers for up to the link
            // timeout.
            int r = link!.Keyboard(json);
            // 键盘不收 CHROMA_CUSTOM_KEY(结果码 87 / 50)时改用 CHROMA_CUSTOM 网格重发
            if (r != 0 && keyMode && (r == 87 || r == 50)
                && lastRgb != null)
            {
                keyMode = false;
                Say($"CHROMA_CUSTOM_KEY 被拒(结果码 {r}),改用 CHROMA_CUSTOM 网格");
                json = ChromaKeyGrid.Json(lastRgb, lastMap!, false);
                r = link.Keyboard(json);
            }
            if (r == 0)
            {
                last = json;
                if (State != St.Ready) SetState(St.Ready, r);
                return;
            }
            // Clearing last lets Loop's resend branch retry while the state is Ready.
            last = null;    // 发送中断后下一次送出要重新算,不能沿用
            if (r == 4309) SetState(St.Disabled, r);
            else if (r == -1)
            {
                // 连不上:还在暖机窗口内就先暂存这一帧,过了窗口才判会话丢了。
                if (Now - registeredAt < WarmupMs) { pending = json; return; }
                Lost("发帧连不上", false);
            }
            else SetState(St.Unavailable, r);
        }

        void Lost(string why, bool tryDelete)
        {
            // Owners and the last frame are kept, so Loop re-registers and replays.
            Say($"Chroma 会话丢了({why}),{RetryMs} 毫秒后重新注册");
            if (tryDelete) { try { link?.Release(); } catch { } }
            if (link != null) { try { link.Dispose(); } catch { } link = null; }
            // lastTry = Now starts the RetryMs backoff before the next Register.
            lastTry = Now; last = null;
            SetState(St.Unavailable, -1);
        }

        // 底下设备变了:把旧会话删掉,立即重新注册。
        public void Restart(string why)
        {
            lock (gate)
            {
                if (owners.Count == 0) return;
                Lost(why, tryDelete: true);
                // Restart skips the backoff that Lost just started.
                lastTry = Now - RetryMs;       // 下一次 Ensure 立即重试,不等退避
                Ensure();
            }
        }

        public void Release(string owner)
        {
            lock (gate)
            {
                // Only the last owner's release ends the session. An unknown owner is a no-op.
                if (!owners.Remove(owner) || owners.Count > 0) return;
                // The DELETE is skipped when the last failure was a connection error, so there is
                // no further timed-out call.
                if (link?.Uri != null && (State != St.Unavailable || LastResult != -1))
                {
                    int r = link.Release();
                    Say($"释放 Chroma 会话(DELETE,结果码 {r}),Synapse 换回自己的灯效");
                }
                try { link?.Dispose(); } catch { }
                link = null;
                pending = null; last = null; lastRgb = null; lastMap = null;
                // Loop exits at its next wake. A later Acquire starts a new thread, and the
                // ReferenceEquals check retires the old one.
                running = false;
                SetState(St.Off, 0);
            }
        }

        // ---- 后台循环 ----
        void StartLoop()
        {
            if (running) return;
            running = true;
            loop = new Thread(Loop) { IsBackground = true, Name = "Peldera Chroma SDK" };
            loop.Start();
        }

        // 每 LoopMs 醒一次:补注册、发暂存帧、被禁用时复查、重发当前帧、心跳。
        void Loop()
        {
            var me = Thread.CurrentThread;
            while (running && ReferenceEquals(loop, me))
            {
                // Sleeps outside the lock, so Put and Ensure are not held up.
                Thread.Sleep(LoopMs);
                try
                {
                    lock (gate)
                    {
                        if (!running || !ReferenceEquals(loop, me) || owners.Count == 0) break;
                        if (link?.Uri == null) { Ensure(); continue; }

                        // These branches are exclusive, so at most one frame goes out per wake.
                        if (pending != null && Now - lastPut >= MinFrameMs) PutNow(pending, false);
                        else if (State == St.Disabled && lastRgb != null && Now - lastPut >= DisabledRecheckMs)
                            PutNow(ChromaKeyGrid.Json(lastRgb, lastMap!, keyMode), false);
                        // 健康但 last==null → 把当前帧再送一次
                        else if (last == null && lastRgb != null && State == St.Ready && Now - lastPut >= MinFrameMs)
                            PutNow(ChromaKeyGrid.Json(lastRgb, lastMap!, keyMode), false);
                        if (link?.Uri != null && Now - lastBeat >= HeartbeatMs)
                        {
                            lastBeat = Now;
                            // Heartbeat gives -1 on any non-200 response, so an unreachable
                            // service also ends the session here.
                            if (link.Heartbeat() != 0) Lost("心跳没回", false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Say("Chroma 后台线程出错:" + ex.Message);
                }
            }
        }

        public void Dispose()
        {
            // Copies the owners first, because Release removes from the set. The last Release
            // deletes the session.
            string[] owners;
            lock (gate) owners = this.owners.ToArray();
            foreach (var o in owners) Release(o);
        }
    }

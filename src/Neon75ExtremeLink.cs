using System;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>
    /// At most one link can drive the board at a time, through the shared fault gate. Once colours
    /// may be on the device and were not restored, the gate trips and blocks every later session.
    /// </summary>
    internal sealed class Neon75ExtremeLink : IFrameLink
    {
        readonly object gate = new object();
        HidStream stream;
        Neon75ExtremeSession session;
        DateTime lastTry = DateTime.MinValue;
        bool blocked, operating, releasePending, ownsLease;
        public bool Connected { get; private set; }
        public int FrameMs => 33;
        public string OfflineNote => blocked || Neon75ExtremeFaultGate.Shared.Blocked ? "灯光恢复未确认，请将键盘断电重连并重启 Peldera；已停止自动接管" : "仅支持霓虹75超竞单模 1CA6:0105，固件 0.0.5.0 或 1.0.6.0；退出 V HUB 并用 Fn 打开背光；尚未实机验证";
        static void Log(string s) => TicktypeEvo75.Log("[neon75-extreme] " + s);
        byte[] Io(byte[] q, bool reply)
        {
            // Every packet must pass the session allow-list before it reaches the device.
            if (stream == null || !Neon75ExtremeSession.Allowed(q, reply)) throw new InvalidOperationException("Neon75 transport");
            // Page 0 begins each nine-page colour write, so this drain runs once per frame.
            if (!reply && q[3] == 0)
            {   // first write after power-on can replay an ID=5 KB-layer state notification;
                // drain immediately and fail closed on any unrelated driver reply
                stream.ReadTimeout = 1;
                try { if (stream.Read(new byte[65]) > 0) throw new InvalidOperationException("检测到其他驱动回复，停止推流"); }
                catch (TimeoutException) { } finally { stream.ReadTimeout = 300; }
            }
            // Byte 0 is report ID 0, and the 64-byte payload follows it.
            var packet = new byte[65]; Array.Copy(q, 0, packet, 1, 64); stream.Write(packet);
            if (!reply) return null;
            var r = new byte[65];
            // Replies must be full 65-byte reports with ID 0. The 64-byte payload is returned
            // without the ID.
            if (stream.Read(r) != 65 || r[0] != 0) throw new InvalidOperationException("Unexpected Neon75 report size/ID");
            return r[1..];
        }
        void Close()
        {
            // Closing while Saved is set means the original lighting may not be back, so every
            // later session is blocked.
            if (session?.Saved != null) { blocked = true; Neon75ExtremeFaultGate.Shared.Trip(); }
            Connected = false; session = null;
            try { stream?.Dispose(); } catch { }
            stream = null;
            // Only a link that acquired the lease releases it. Identify never acquires one.
            if (ownsLease) { ownsLease = false; Neon75ExtremeFaultGate.Shared.Relinquish(); }
        }
        /// <summary>
        /// Runs only the read-only identity check on a throwaway link and always closes it.
        /// </summary>
        public static bool Identify(HidDevice device)
        {
            var link = new Neon75ExtremeLink();
            try { link.Attach(device).Capabilities(); return true; }
            catch { return false; }
            finally { link.Close(); }
        }
        Neon75ExtremeSession Attach(HidDevice device)
        {
            stream = device.Open();
            stream.WriteTimeout = 300;
            stream.ReadTimeout = 1;
            // Discards up to 64 pending input reports so stale data is not taken as a reply.
            var spontaneous = new byte[65]; for (int i = 0; i < 64; i++) { try { if (stream.Read(spontaneous) <= 0) break; } catch (TimeoutException) { break; } }
            stream.ReadTimeout = 300;
            // Begin rejects code 0, so every key except Fn needs a nonzero code in the map.
            return new Neon75ExtremeSession(Neon75Extreme.Map.keys.Select(k => (k.Slot, k.Code > 0 ? k.Code : k.Name == "Fn" ? 0xF101 : 0)).ToArray(), Io);
        }
        void Open()
        {
            if (!Neon75ExtremeFaultGate.Shared.Acquire()) throw new InvalidOperationException("Neon75 session already owned or faulted");
            // The flag is set at once, so if Find or Attach throws, Close in Send's catch still
            // relinquishes the lease.
            ownsLease = true;
            var d = Neon75Extreme.Find() ?? throw new InvalidOperationException("Neon75 Extreme single-mode verified interface not found");
            session = Attach(d); session.Begin(); Connected = true;
            Log("单模型号/版本/PCB/键码表两次核对通过；启用原厂 RAM 通道；未实机验证");
        }
        public bool Send(byte[] input)
        {
            // Longer input is cut to 378 bytes (126 slots × 3). Shorter input is rejected below.
            if (input != null && input.Length > 378) input = input[..378];  // same 126-slot frame
            lock (gate)
            {
                // Monitor locks are re-entrant, so operating is what stops a nested call on the
                // same thread.
                if (operating || blocked || Neon75ExtremeFaultGate.Shared.Blocked || input == null || input.Length != 378) return false;
                operating = true;
                try
                {
                    if (session == null)
                    {
                        // Reopening is tried at most once every 3 s, and frames are dropped in
                        // between.
                        if ((DateTime.UtcNow - lastTry).TotalSeconds < 3) return false;
                        lastTry = DateTime.UtcNow; Open();
                    }
                    session.Send(input); return true;
                }
                catch (Exception e)
                {
                    Log("停止推流：" + e.Message + "；未确认恢复时请重新上电");
                    try { session?.Restore(); } catch { }
                    blocked = session?.Saved != null;
                    if (blocked) Neon75ExtremeFaultGate.Shared.Trip();
                    Close(); return false;
                }
                finally
                {
                    operating = false;
                    // A Release requested during this frame runs once the frame has finished.
                    if (releasePending) { releasePending = false; Release(); }
                }
            }
        }
        public void Release()
        {
            lock (gate)
            {
                if (operating) { releasePending = true; return; }
                operating = true;
                try
                {
                    try { session?.Restore(); }
                    catch (Exception e)
                    {
                        blocked = true;
                        Neon75ExtremeFaultGate.Shared.Trip();
                        Log("原灯光恢复未确认：" + e.Message + "；请将键盘断电重连并重启 Peldera，未发送 SAVE 或升级命令");
                    }
                    Close();
                }
                finally { operating = false; releasePending = false; }
            }
        }
    }
}

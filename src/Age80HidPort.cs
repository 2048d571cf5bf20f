using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using HidSharp;        // HidStream 的 Read 带超时（Age80Hid）

namespace DeviceBattery
{
    // HID 会话：用 HidSharp 打开一个 HidStream，整个会话里复用这一个句柄。
    // 输入/输出报告都是 32 字节（前面再加 1 字节报告号）。
    internal sealed class Age80HidPort : IAge80Port
    {
        readonly int pid;
        HidStream stream;                     // 已打开的灯光接口句柄

        public Age80HidPort(int pid) { this.pid = pid; }

        public bool Open()
        {
            if (stream != null) return true;
            try { stream = Age80.Find(pid)?.Open(); }
            catch { stream = null; }          // 没上电/没插/权限不够都会抛，统一当打不开
            if (stream == null) return false;
            // 写超时 200ms
            stream.WriteTimeout = 200;
            return true;
        }

        public byte[] Xfer(byte[] p, int waitMs)
        {
            if (stream == null) return null;
            try
            {
                var report = new byte[33];    // 首字节是报告号
                // p must hold at least 32 bytes. report[0] stays zero and is sent as the report
                // number.
                Array.Copy(p, 0, report, 1, 32);
                stream.Write(report);
                var buf = new byte[33];
                DateTime till = DateTime.UtcNow.AddMilliseconds(waitMs);
                while (DateTime.UtcNow < till)
                {
                    // 超时顺着 till 剩余时间算，读一包最多歇剩下的这么久
                    stream.ReadTimeout = Math.Max(1, (int)(till - DateTime.UtcNow).TotalMilliseconds);
                    int n;
                    try { n = stream.Read(buf); }
                    catch (TimeoutException) { break; }
                    // 读到 33 字节时首字节是报告号，跳过它
                    int off = n == 33 ? 1 : 0;
                    // Only a reply whose first byte echoes the request's first byte, or is 0xFF,
                    // ends the wait. Any other packet is skipped, and reading continues until the
                    // deadline.
                    if (n - off >= 32 && (buf[off] == p[0] || buf[off] == 0xFF))
                        return buf.AsSpan(off, 32).ToArray();   // 同包号回显，或 0xFF 拒绝
                }
            }
            catch { Close(); }                // 拔线后句柄会坏；放掉，EnsureOpen 会重开
            return null;
        }

        public void Close()
        {
            try { stream?.Dispose(); } catch { }
            stream = null;
        }
    }
}

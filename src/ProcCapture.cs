/*
 * Captures the audio of one process tree through Windows process loopback and delivers it as mono
 * float blocks. Open runs Init, which activates an audio client with ActivateAudioInterfaceAsync,
 * waits up to 3 seconds for completion, sets up an event-driven 48 kHz stereo float stream and
 * starts a background thread. Loop wakes on the event or every 100 ms, drains all waiting packets,
 * averages each stereo frame into one sample and passes the block to onData. Dispose signals stop
 * and waits briefly; if the thread does not end in time, the thread releases the COM objects and
 * event itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// 单一进程的混音回环(ActivateAudioInterfaceAsync + VAD\Process_Loopback)。<br />
/// 只在「音量只按某些程序」时用。
/// </summary>
internal sealed partial class ProcCapture : IDisposable {
    public readonly int Pid;
    /// <summary>
    /// Invoked on the capture thread with this object and a new array of mono samples.
    /// </summary>
    private readonly Action<ProcCapture, float[]> onData;
    private IAudioClientP? client;
    private IAudioCaptureClientP? cap;
    /// <summary>
    /// Auto-reset event the audio engine signals when data is ready.
    /// </summary>
    private IntPtr ev;
    private Thread? th;
    /// <summary>
    /// Set by Dispose and read by the capture thread; volatile so the loop sees it without a lock.
    /// </summary>
    private volatile bool stop;
    public const int Rate = 48000;
    private volatile bool releaseOnExit; // 采集线程没及时退出:由它自己退出时释放

    /// <summary>
    /// On failure returns null with why set: the default reason when Init returns false, or the
    /// exception message when it throws. Either way the partial object is disposed, which releases
    /// any client or event already created.
    /// </summary>
    public static ProcCapture? Open(int pid, Action<ProcCapture, float[]> onData, out string? why) {
        ProcCapture p = new(pid, onData);
        why = "激活失败";
        try {
            if (p.Init()) { why = null; return p; }
        } catch (Exception e) {
            why = e.Message;
            AudioMeter.Log("进程回环打不开 " + pid + ": " + e.Message);
        }
        p.Dispose();
        return null;
    }

    private ProcCapture(int pid, Action<ProcCapture, float[]> onData) {
        Pid = pid;
        this.onData = onData;
    }

    private bool Init() {
        // Activation parameters are three 32-bit fields: activation type, target PID and loopback
        // mode, 12 bytes in all.
        byte[] act = new byte[12];
        BitConverter.GetBytes(1).CopyTo(act, 0); // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
        BitConverter.GetBytes(Pid).CopyTo(act, 4);
        BitConverter.GetBytes(0).CopyTo(act, 8); // PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
        IntPtr actM = Marshal.AllocHGlobal(act.Length);
        // 24 bytes hold a PROPVARIANT: vt at offset 0, blob size at 8, blob pointer at 16 on
        // 64-bit or 12 on 32-bit.
        IntPtr param = Marshal.AllocHGlobal(24);
        try {
            Marshal.Copy(act, 0, actM, act.Length);
            for (int i = 0; i < 24; i++) Marshal.WriteByte(param, i, 0);
            Marshal.WriteInt16(param, 0, 65); // PROPVARIANT.vt = VT_BLOB
            Marshal.WriteInt32(param, 8, act.Length);
            Marshal.WriteIntPtr(param, IntPtr.Size == 8 ? 16 : 12, actM);
            Done h = new();
            ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClientP).GUID, param, h, out IActivateAudioInterfaceAsyncOperation op);
            // The completion handler only signals; the result is read from op afterwards. On
            // timeout Init returns false, and the finally frees both buffers in every case.
            if (!h.Wait.Wait(3000)) return false;
            op.GetActivateResult(out int hr, out object? o);
            if (hr != 0 || o is not IAudioClientP ac) return false;
            client = ac;
        } finally {
            Marshal.FreeHGlobal(actM);
            Marshal.FreeHGlobal(param);
        }
        // 18 bytes form a WAVEFORMATEX with no extra data; Loop relies on this fixed stereo 32-bit
        // float layout when it reads two floats per frame.
        IntPtr wfx = Marshal.AllocHGlobal(18);
        try {
            Marshal.WriteInt16(wfx, 0, 3);      // WAVE_FORMAT_IEEE_FLOAT
            Marshal.WriteInt16(wfx, 2, 2);      // 声道
            Marshal.WriteInt32(wfx, 4, Rate);   // 采样率
            Marshal.WriteInt32(wfx, 8, Rate * 8); // 字节率
            Marshal.WriteInt16(wfx, 12, 8);     // 块对齐(2*4)
            Marshal.WriteInt16(wfx, 14, 32);    // 比特
            Marshal.WriteInt16(wfx, 16, 0);     // cbSize
            // AUTOCONVERTPCM | SRC_DEFAULT_QUALITY | EVENTCALLBACK | LOOPBACK
            int hr = client!.Initialize(0, unchecked((int)(0x80000000 | 0x08000000 | 0x00040000 | 0x00020000)), 2000000, 0, wfx, IntPtr.Zero);
            if (hr != 0) return false;
        } finally {
            Marshal.FreeHGlobal(wfx);
        }
        // From here a failure returns false with client already set, so the Dispose in Open
        // releases it.
        ev = CreateEvent(IntPtr.Zero, false, false, null);
        int herr = client.SetEventHandle(ev);
        if (herr != 0) return false;
        if (client.GetService(typeof(IAudioCaptureClientP).GUID, out object? svc) != 0 || svc is not IAudioCaptureClientP cc) return false;
        cap = cc;
        int sr = client.Start();
        if (sr != 0) return false;
        // A background thread never keeps the process alive.
        th = new Thread(Loop) { IsBackground = true, Name = "audio.proc." + Pid };
        th.Start();
        return true;
    }

    /// <summary>
    /// Per packet: a silent-flagged packet yields zeros without reading its buffer, each frame
    /// becomes (L+R)/2, the buffer is released before onData runs, and empty packets produce no
    /// callback. Example: 480 frames, 10 ms at 48 kHz, give a 480-sample array.
    /// </summary>
    private void Loop() {
        List<float> ts = new(4096);
        while (!stop) {
            WaitForSingleObject(ev, 100);
            try {
                // Draining continues only while both calls succeed and data is waiting; a failing
                // HRESULT stops it until the next wake.
                while (!stop && cap!.GetNextPacketSize(out int np) == 0 && np > 0 && cap.GetBuffer(out IntPtr data, out int frames, out int flags, out long devPos, out _) == 0) {
                    ts.Clear();
                    bool silent = (flags & 2) != 0; // AUDCLNT_BUFFERFLAGS_SILENT
                    float[] fs = new float[frames * 2];
                    if (!silent && frames > 0) Marshal.Copy(data, fs, 0, fs.Length);
                    for (int k = 0; k < frames; k++) ts.Add((fs[k * 2] + fs[k * 2 + 1]) * 0.5f);
                    cap.ReleaseBuffer(frames);
                    Note(frames, flags, devPos);
                    if (frames > 0) onData(this, ts.ToArray());
                }
            } catch { /* 设备拔了/进程死了 */ break; }
        }
        // Set by Dispose when its join timed out; the thread then does the release Dispose
        // skipped.
        if (releaseOnExit) {
            releaseOnExit = false;
            ReleaseAll();
        }
    }

    /// <summary>
    /// Waits up to 300 ms for the capture thread; if it is still running, releasing is left to the
    /// thread.
    /// </summary>
    public void Dispose() {
        stop = true;
        bool joined = true;
        try { joined = th is null || th.Join(300); } catch { }
        if (!joined) {
            releaseOnExit = true;
            return;
        }
        ReleaseAll();
    }

    /// <summary>
    /// Stops the stream, releases the capture client and then the audio client, and closes the
    /// event; each field is cleared, so a second call does nothing.
    /// </summary>
    private void ReleaseAll() {
        try { client?.Stop(); } catch { }
        if (cap is not null) { try { Marshal.ReleaseComObject(cap); } catch { } cap = null; }
        if (client is not null) { try { Marshal.ReleaseComObject(client); } catch { } client = null; }
        if (ev != IntPtr.Zero) { CloseHandle(ev); ev = IntPtr.Zero; }
    }

    /// <summary>
    /// Methods are declared in native vtable order so each slot lines up, including ones never
    /// called.
    /// </summary>
    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClientP {
        [PreserveSig] int Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid);
        [PreserveSig] int GetBufferSize(out uint n);
        [PreserveSig] int GetStreamLatency(out long l);
        [PreserveSig] int GetCurrentPadding(out uint n);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long def, out long min);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr h);
        [PreserveSig] int GetService([MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object svc);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClientP {
        [PreserveSig] int GetBuffer(out IntPtr data, out int frames, out int flags, out long devPos, out long qpcPos);
        [PreserveSig] int ReleaseBuffer(int frames);
        [PreserveSig] int GetNextPacketSize(out int frames);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation {
        void GetActivateResult(out int hr, [MarshalAs(UnmanagedType.IUnknown)] out object iface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }

    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Done : IActivateAudioInterfaceCompletionHandler, IAgileObject {
        public readonly ManualResetEventSlim Wait = new();
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op) => Wait.Set();
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which Open catches and logs.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler handler,
        out IActivateAudioInterfaceAsyncOperation op);

    [DllImport("kernel32.dll")]
    private static extern IntPtr CreateEvent(IntPtr attr, bool manual, bool initial, string? name);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
}

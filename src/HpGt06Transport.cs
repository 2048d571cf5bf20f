/*
 * Opens the HID stream when constructed and claims its device path through DevGate. Each write and
 * read locks the object DevGate.Io returns for that path, and Dispose releases the claim once.
 */
using System.Text.Json;
using System;
using static System.Math;
using static System.Buffer;
using static System.Array;
using HidSharp;

namespace DeviceBattery;

/// <summary>Blocking HidSharp link to the GT06 keyboard; writes and reads are serialized per device path.</summary>
internal sealed class HpGt06Transport : IHpGt06Transport, IDisposable
{
    private readonly HidStream stream;
    private readonly string path;
    private readonly string tag;
    public string Name => path;
    public bool Ready => !disposed;
    public HpGt06Transport(HidDevice d, string tag = null)
    {
        this.tag = tag ?? "hp-gt06"; path = d.DevicePath ?? ""; stream = d.Open();
        stream.WriteTimeout = 250;
        DevGate.Claim(path, this.tag);
    }
    public void Write(byte[] p) { lock (DevGate.Io(path)) stream.Write(p); }
    /// <summary>
    /// The timeout is set inside the lock, so another thread's read cannot change it before this
    /// read runs.
    /// </summary>
    public int Read(byte[] b, int timeoutMs) { lock (DevGate.Io(path)) { stream.ReadTimeout = timeoutMs; return stream.Read(b, 0, b.Length); } }
    /// <summary>
    /// Closes the stream but keeps the claim and leaves Ready true; a later Dispose still releases
    /// the path.
    /// </summary>
    public void Cancel() { try { stream.Dispose(); } catch { } }
    private bool disposed;
    /// <summary>
    /// The finally releases the path even when closing the stream throws; repeat calls do nothing.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; try { stream.Dispose(); } finally { DevGate.Release(path, tag); } }
}

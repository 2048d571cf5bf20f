/*
 * Declares three alpha-slot modes and a disposable core contract to open, probe, read layers and
 * defaults, write cells, and convert raw cells to and from MKKey.
 */
using HidSharp;

namespace DeviceBattery;

internal enum MiscFlAlphaSlots
{
    From07,
    Direct,
    Unsupported,
}

internal interface IMiscCore : IDisposable
{
    Action<string>? Log { get; set; }
    void Open();
    MiscProbe Probe();
    byte[][] ReadLayer(int profile, int layer);
    byte[][] ReadDefaults(int profile, int layer);
    Dictionary<string, byte[]> ReadExtra();
    void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current);
    MKKey ToMK(byte[] raw);
    byte[]? FromMK(MKKey k, byte[] old);
    int SettleMs { get; }
}

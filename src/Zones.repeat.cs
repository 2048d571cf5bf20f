/*
 * Declares shared enums, interfaces and a struct that driver code in the namespace builds on, plus
 * a table of byte offsets into a named shared-memory block. The interfaces fix session and
 * transport contracts: reading and writing key layers as byte arrays and converting cells to and
 * from MKKey, writing and reading raw reports with a timeout and cancel, and a feature-report
 * transport. None of these types carries behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
namespace DeviceBattery;

/// <summary>
/// The debounce tests show the two outcomes: Pass lets an event through, and Eat swallows one that
/// is merged or held back.
/// </summary>
public enum DbVerdict { Pass, Eat }
internal enum GameFx { Ripple, Flash, Shock }
internal enum HEAdvKind { Socd, Rs, Mt, Tgl, Dks }
internal enum HEField { Apc, RtPress, RtRelease, TopDz, BottomDz }
internal interface IWelnoraOBSession : IDisposable {
    int Width { get; }
    int SlotCount { get; }
    string DeviceName { get; }
    string Serial { get; }
    int Vid { get; }
    int Pid { get; }

    byte[] Info();
    List<WelnoraOBLayerDef> Layers();
    byte[] ReadLayer(int code);
    byte[] ReadDefaults(int code);
    List<WelnoraOBBlob> Extras(Action<string> log);
    void WriteLayer(int code, byte[] old, byte[] neu, List<int> slots, Action<string> log);

    MKKey ToMK(byte[] raw, int slot, int layer, byte[] defaultRaw);
    byte[] FromMK(MKKey k, int slot, int layer, byte[] defaultRaw);
    bool RawEditable(byte[] raw);
}
internal interface IDualLedLink {
    (double dcx, double dy)? DualDy { get; }
    byte[] AltFrame { get; set; }
}
internal interface IHpGt06Transport : IDisposable {
    void Write(byte[] packet);
    int Read(byte[] buffer, int timeoutMs);
    void Cancel();
}
internal interface IMiscCore : IDisposable {
    Action<string> Log { get; set; }

    void Open();
    MiscProbe Probe();
    byte[][] ReadLayer(int profile, int layer);
    byte[][] ReadDefaults(int profile, int layer);
    Dictionary<string, byte[]> ReadExtra();
    void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current);

    MKKey ToMK(byte[] raw);
    byte[] FromMK(MKKey k, byte[] old);
    int SettleMs { get; }
}
internal enum MiscFlAlphaSlots { From07, Direct, Unsupported }
internal enum PhotonVer { V121, V156 }
internal interface ISonixFeatureTransport : IDisposable {
    /// <summary>
    /// Typed as object, so callers can lock on it around frame traffic.
    /// </summary>
    object FrameGate { get; }
    void Set(byte[] report);
    byte[] Get();
    void Cancel();
}
internal struct QVCtx {
    public int Layers, Rows, Cols, MacroSize, Advanced;
}
internal enum QVFlavor { Qmk, Keychron, Bityuan, Duckbread }
// Offsets into the telemetry shared-memory block.
internal static class TruckMap {
    /// <summary>
    /// The Local\ prefix puts the mapping name in the session's kernel-object namespace.
    /// </summary>
    public const string Name = "Local\\SCSTelemetry";
    /// <summary>
    /// Every offset below must leave room for its field inside this size.
    /// </summary>
    public const int Size = 4400;

    /// <summary>
    /// Offsets are in bytes from the start of the block; where neighbours are four apart, as Speed
    /// at 948 and EngineRpm at 952, a field has at most four bytes.
    /// </summary>
    public const int SdkActive = 0, Paused = 4, Time = 8, Revision = 40, GameId = 52;

    public const int FuelCapacity = 704, EngineRpmMax = 740;
    public const int Speed = 948, EngineRpm = 952, UserBrake = 964, GameBrake = 980, Fuel = 1000;
    public const int WearEngine = 1036, WearTransmission = 1040, WearCabin = 1044, WearChassis = 1048, WearWheels = 1052;
    public const int CargoDamage = 1468;
    /// <summary>
    /// From here the offsets step by single bytes, for example BlinkerLeftActive 1578 through
    /// BlinkerRightOn 1581, leaving one byte for each.
    /// </summary>
    public const int ParkBrake = 1566, FuelWarning = 1570;
    public const int ElectricEnabled = 1575, EngineEnabled = 1576;
    public const int BlinkerLeftActive = 1578, BlinkerRightActive = 1579, BlinkerLeftOn = 1580, BlinkerRightOn = 1581;
    /// <summary>
    /// The highest offset, LightsHazard at 1588, sits well inside Size 4400.
    /// </summary>
    public const int BeamLow = 1583, BeamHigh = 1584, LightsHazard = 1588;
}

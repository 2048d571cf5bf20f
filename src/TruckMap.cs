/*
 * Holds the session-local object name, the block size and the byte offsets of telemetry fields
 * within that block.
 */
using HidSharp;
using System.IO.Compression;

namespace DeviceBattery;

internal static class TruckMap
{
    public const string Name = "Local\\SCSTelemetry";
    /// <summary>
    /// Every offset below lies inside this size; the largest, 0x634, is 1588.
    /// </summary>
    public const int Size = 4400;
    /// <summary>
    /// Offsets are in bytes from the block start; adjacent flags such as the four blinker fields
    /// sit at consecutive addresses.
    /// </summary>
    public const int SdkActive = 0x00, Paused = 0x04, Time = 0x08, Revision = 0x28,
        GameId = 0x34, FuelCapacity = 0x2C0, EngineRpmMax = 0x2E4,
        Speed = 0x3B4, EngineRpm = 0x3B8, UserBrake = 0x3C4, GameBrake = 0x3D4,
        Fuel = 0x3E8,
        WearEngine = 0x40C, WearTransmission = 0x410, WearCabin = 0x414,
        WearChassis = 0x418, WearWheels = 0x41C,
        CargoDamage = 0x5BC, ParkBrake = 0x61E, FuelWarning = 0x622,
        ElectricEnabled = 0x627, EngineEnabled = 0x628,
        BlinkerLeftActive = 0x62A, BlinkerRightActive = 0x62B,
        BlinkerLeftOn = 0x62C, BlinkerRightOn = 0x62D,
        BeamLow = 0x62F, BeamHigh = 0x630, LightsHazard = 0x634;
}

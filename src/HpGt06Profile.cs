using System.Text.Json;
using System;
using static System.Math;
using static System.Buffer;
using static System.Array;
using HidSharp;

namespace DeviceBattery;

/// <summary>Device profile for the HP engine: identity, capabilities and frame rate.</summary>
internal sealed class HpGt06Profile
{
    public static readonly HpGt06Profile Gt06 = new()
    {
        Tag = "hp-gt06", Name = "HP GT06", Find = HpGt06.Find,
        Uuids = new ulong[] { HpGt06Protocol.Uuid }, Firmware = 0x1027,
        KeyIds = null, Beads = true, FullColor = true,
    };
    public string Tag, Name;
    public System.Func<HidDevice> Find;
    public ulong[] Uuids;
    public int? Firmware;
    /// <summary>
    /// Null means keys 1-104.
    /// </summary>
    public int[] KeyIds;
    public bool Beads;
    public bool FullColor;
    /// <summary>
    /// Null leaves the group count bounded only by the payload.
    /// </summary>
    public int? MaxGroups;
    public int? MaxPackets;
    public string Offline;
    /// <summary>
    /// Matches the clock's default rate.
    /// </summary>
    public double Fps = 30;
    /// <summary>
    /// Receiver profiles: true while the wired keyboard is plugged in, so the receiver stops sending.
    /// Null never yields.
    /// </summary>
    public System.Func<bool>? YieldToWired;
}

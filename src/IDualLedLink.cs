/*
 * Exposes an optional Dx/Dy pair and a read-write AltFrame byte array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

internal interface IDualLedLink
{
    (double Dx, double Dy)? DualDy { get; }
    byte[] AltFrame { get; set; }
}

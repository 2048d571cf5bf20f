/*
 * An immutable layer definition holding a code, a name, a Mac flag and an optional FnOf.
 */
using System.Text.Json;
using HidSharp;

namespace DeviceBattery;

sealed record WelnoraOBLayerDef(int Code, string Name, bool Mac = false, int? FnOf = null);

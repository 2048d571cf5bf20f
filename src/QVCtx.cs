/*
 * Holds five integer dimensions: layers, rows, columns, macro size and Advanced.
 */
using HidSharp;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

internal struct QVCtx
{
    public int Layers, Rows, Cols, MacroSize, Advanced;
}

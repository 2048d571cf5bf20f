/*
 * Turns a key request into one SendInput keyboard event tagged with KMHook.Marker. Key looks the
 * usage up in KMKeys for its virtual key, scan code and extended flag, while Vk derives the scan
 * code from the virtual key through MapVirtualKey.
 */
using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>注入按键(SendInput),带 KMHook.Marker,钩子认得出是自己发的。发出去了回 true。</summary>
internal static class KMInject
{
    /// <summary>
    /// An unknown usage sends nothing and returns false.
    /// </summary>
    public static bool Key(int usage, bool down)
        => KMKeys.Get(usage) is { } k && Send((ushort)k.Vk, (ushort)k.Scan, down, k.Ext);

    public static bool Vk(int vk, bool down, bool ext) => Send((ushort)vk, (ushort)MapVirtualKey((uint)vk, 0), down, ext);

    static bool Send(ushort vk, ushort scan, bool down, bool ext)
    {
        // 0x1 is set for an extended key and 0x2 for a release, so a plain press ends up with
        // flags 0.
        var input = new[] { new INPUT { type = 1, ki = new KEYBDINPUT { wVk = vk, wScan = scan,
            dwFlags = (ext ? 0x1u : 0) | (down ? 0 : 0x2u), dwExtraInfo = KMHook.Marker } } };
        // Success means exactly one event was inserted.
        return SendInput(1, input, Marshal.SizeOf<INPUT>()) == 1;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint type);
    /// <summary>
    /// ki and mi overlap at offset 8, so the struct behaves as the native union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] private struct INPUT { [FieldOffset(0)] public uint type; [FieldOffset(8)] public KEYBDINPUT ki; [FieldOffset(8)] public MOUSEINPUT mi; }
    [StructLayout(LayoutKind.Sequential)] private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }
}

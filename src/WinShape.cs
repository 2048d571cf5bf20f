/*
 * Helpers for forms shaped with a Region: a check for whether a shape is in use, and a layout hold
 * toggled around an animation.
 */
using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>窗口外形:用 Region 切出来的圆角窗口(系统不给圆角时)。打开动画期间先按住布局,揭开时再放开。</summary>
internal static class WinShape
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int L, T, R, B; }

    /// <summary>这个窗口现在是自己切的外形(有 Region)。</summary>
    public static bool Active(Form f) => !f.IsDisposed && f.Region != null;

    public static void Hold(Form f, bool on)
    {
        if (f.IsDisposed) return;
        // Calls must pair, with each on matched by a later off, because SuspendLayout nests.
        if (on) f.SuspendLayout();
        else f.ResumeLayout(true);
    }
}

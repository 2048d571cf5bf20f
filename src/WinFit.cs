using System.Drawing;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 对话框装得进屏幕：超出工作区的宽高收到工作区大小并居中，放得下就不动。
/// </summary>
internal static class WinFit
{
    /// <summary>窗口装得下工作区：只有超出工作区的尺寸才收，够用的尺寸原样不动。</summary>
    public static void ToScreen(Form f)
    {
        try
        {
            var wa = Screen.FromControl(f).WorkingArea;
            var w = Math.Min(f.Width, wa.Width);
            var h = Math.Min(f.Height, wa.Height);
            // A window that already fits in size but sits partly outside the work area is still
            // moved to the center.
            if (w == f.Width && h == f.Height && wa.Contains(f.Bounds)) return;
            f.Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
        }
        catch { }   // 量不出工作区就用原尺寸，不影响出窗
    }
}

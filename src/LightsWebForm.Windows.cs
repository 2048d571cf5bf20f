/*
 * Helpers for the effects window. One reloads the page after a language or single-window change.
 * The other reads or writes the HIVE overall light on a background thread and then posts the
 * settings back to the window's UI thread.
 */
namespace DeviceBattery;

// 灯效网页窗口:语言 / 单窗口设置变了之后的重开,HIVE 整体灯的读写。
internal sealed partial class LightsWebForm
{
    /// <summary>语言或单窗口设置变了:单窗口时只留这一扇,页面按新设置重载;focus = 再把它提到前面。</summary>
    void OpenLightsForms(bool focus)
    {
        TrayApp.Instance?.KeepOnlyWindow(this);
        try { web.CoreWebView2?.Reload(); } catch (Exception e) { Log($"重载页面出错\n{e}"); }
        if (focus) ShowAndFocus();
    }

    /// <summary>后台线程:选了模式就写进键盘,否则读一遍当前整体灯设置;做完把设置推给页面。</summary>
    void ReadHiveOverall(Centauri80Link? hive, string? selected, int profile)
    {
        try
        {
            if (selected != null) hive?.SetHiveOverallMode(selected, profile);
            else hive?.ReadHiveOverall(profile);
        }
        catch (Exception e) { Log($"整体灯读写出错\n{e}"); }
        // Posted even after a failure, so the page always receives the current values.
        UiSafe.Post(this, SendSettings);
    }
}

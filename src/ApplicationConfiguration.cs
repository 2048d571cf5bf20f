namespace DeviceBattery;

/// <summary>WinForms 项目生成器在 net6+ 写的启动配置;net48 没有生成器,这里照它写:
/// 视觉样式、兼容文字渲染关、DPI 模式(.NET Framework 的 WinForms 只能在 app.manifest 里设 DPI,这里没有可调的)。</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/*
 * Appends one timestamped, tagged line to lights.log in the local app data "Peldera" folder.
 * Writers share one lock, and any I/O failure is silently dropped.
 */
namespace DeviceBattery;

/// <summary>程序各处共用的诊断日志:一行一条,记进 lights.log,格式 "[月-日 时:分:秒] [标签] 内容"(LogTap 按这个格式读)。</summary>
static class KMLog
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
    private static readonly object Gate = new();

    public static void Write(string msg, string tag)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            lock (Gate) File.AppendAllText(Path.Combine(Dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {tag} {msg}\n");
        }
        catch { }
    }
}

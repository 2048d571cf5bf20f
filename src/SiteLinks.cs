/*
 * Builds site addresses from L10n.Lang on every read, so they follow the current language. Chinese
 * uses one base host and others another, and English pages add a lang=en query.
 */
namespace DeviceBattery;
/// <summary>
/// 网站链接集中一处。中文界面和其他语言各走一个站点;
/// 英文界面的链接带 ?lang=en,打开就是当时看到的语言。
/// </summary>
public static class SiteLinks
{
    public static bool Zh => L10n.Lang == "zh";
    public static string Base => Zh ? "https://cn.site.example" : "https://www.site.example";
    public static string Page(string path, string frag = "")
        => Base + "/" + path + (L10n.Lang == "en" ? "?lang=en" : "") + frag;
    public static string Home => Page("");
    public static string Download => Page("download.html");
    public static string Changelog => Page("download.html", "#changelog");
    public static string Devices => Page("", "#devices");
    /// <summary>
    /// Chinese uses its own address; other languages go to the #pro section of the home page.
    /// </summary>
    public static string Buy => Zh ? "https://cn.site.example/go/afdian" : Page("", "#pro");
    public static string ShareBase => Base + "/s";
}

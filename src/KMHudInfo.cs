/*
 * Holds one HUD entry. The constructor chosen decides whether it is a bar (Value, ValueText, two
 * icons) or two lines of text (Big, Small).
 */
namespace DeviceBattery;

/// <summary>改键提示要显示的一条内容:带数值的条形,或者大小两行文字。</summary>
sealed class KMHudInfo
{
    public string Title;
    public string ValueText;
    public string Icon;
    public string LeftIcon;
    public string Big;
    public string Small;
    public double Value;
    /// <summary>
    /// Only the bar constructor sets this. The text constructor leaves it false and Value at 0.
    /// </summary>
    public bool IsBar;

    /// <summary>条形提示:标题、数值和数值文字,左侧图标默认和右侧一样。</summary>
    public KMHudInfo(string title, double value, string valueText, string icon, string left = null)
    {
        Title = title;
        IsBar = true;
        Value = value;
        ValueText = valueText;
        Icon = icon;
        LeftIcon = left ?? icon;
    }

    /// <summary>文字提示:标题、图标、大字和小字。</summary>
    public KMHudInfo(string title, string icon, string big, string small = null)
    {
        Title = title;
        Icon = icon;
        Big = big;
        Small = small;
    }
}

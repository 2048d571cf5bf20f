using System.Text.Json;

namespace DeviceBattery;

/// <summary>页面发来的消息的取值。</summary>
internal static class JsonMsg
{
    /// <summary>消息的 "v" 按数字读。</summary>
    public static double GetD(this JsonElement m) => m.GetProperty("v").GetDouble();
}

/*
 * Pure helpers for a boot animation that uses an Agent effect. The caller checks the stored choice
 * with Chosen and reads the length from the script with Duration. On each tick Decide says whether
 * to keep waiting, play the Agent or fall back to the built-in style, and a ready frame wins even
 * when failed is set. While playing, each channel is blended by Mix using FadeK: with duration 5
 * and fade 1, elapsed 4.5 gives k = 0.5, and fx 200 at brightness 0.5 with user 100 mixes to 100.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>开机动画用 Agent 灯效时的决定:选的那条还在不在、脚本定的时长、等出帧还是改播内置样式、
/// 进度,以及最后 Fade 秒把灯效渐渐还给底下的键盘画面。</summary>
internal static class BootAgentCore
{
    public enum Step { Wait, Agent, Builtin }

    /// <summary>设置里存的编号(带不带 "Agent:" 前缀都认)在现有灯效里就返回它,否则 null。</summary>
    public static string? Chosen(string want, IEnumerable<string> ids)
    {
        var id = want.StartsWith("Agent:", StringComparison.Ordinal) ? want["Agent:".Length..] : want;
        // "Agent:abc" and "abc" both match id abc, but an empty id never matches.
        return id.Length > 0 && ids.Contains(id) ? id : null;
    }

    static readonly Regex DurationRx = new(@"\b(?:bootDuration|duration)\s*[:=]\s*([0-9]+(?:\.[0-9]+)?)", RegexOptions.CultureInvariant);

    /// <summary>脚本里写的 duration / bootDuration(秒,0.5~30);没写或不合理用 def。</summary>
    public static double Duration(string code, double def)
    {
        var m = DurationRx.Match(code ?? "");
        // Only the first match counts; "duration = 45" is out of range, so def is used.
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0.5 && d <= 30 ? d : def;
    }

    /// <summary>出帧了就播 Agent;出错或等过 limit 秒改播内置样式;否则接着等。</summary>
    public static Step Decide(bool ready, bool failed, double elapsed, double limit) =>
        ready ? Step.Agent : failed || elapsed >= limit ? Step.Builtin : Step.Wait;

    /// <summary>
    /// A zero or negative duration counts as already finished.
    /// </summary>
    public static double Progress(double elapsed, double duration) => duration > 0 ? Math.Clamp(elapsed / duration, 0, 1) : 1;

    /// <summary>灯效所占的份量:最后 fade 秒从 1 降到 0。</summary>
    public static double FadeK(double elapsed, double duration, double fade) =>
        fade <= 0 || elapsed <= duration - fade ? 1 : Math.Clamp((duration - elapsed) / fade, 0, 1);

    /// <summary>灯效色(按亮度 br)和键盘原来的颜色按 k 混合。</summary>
    public static byte Mix(byte fx, byte user, double br, double k) =>
        (byte)Math.Clamp(Math.Round(fx * br * k + user * (1 - k)), 0, 255);
}

using System;

namespace DeviceBattery;

/// 一键预设: 出厂/游戏/打字. 字段先夹进能力范围和这颗键的行程上限,
/// 死区再贴着触发点调整
internal static class HEPresets {
    public static HEKeyParams Apply(HEPreset preset, HEKeyParams p, HECapabilities caps, int travel, HEKeyParams factory = null) {
        var r = p.Clone();
        switch (preset) {
            case HEPreset.Factory:
                // Factory values are returned as-is, with no clamping or dead-zone adjustment.
                // With no factory values, the current ones are returned.
                return (factory ?? p).Clone();
            case HEPreset.Game:
                r.Apc = caps.Raw(0.6);
                r.Rt = caps.HasRT;
                r.RtPress = caps.Raw(0.15);
                r.RtRelease = caps.Raw(0.15);
                break;
            case HEPreset.Typing:
                r.Apc = caps.Raw(2.0);
                r.Rt = false;
                break;
        }
        foreach (var f in caps.Fields) {
            var range = caps.Range(f);
            // Same bound as HECheck.Key: Max 400, travel 350, value 380 becomes 350. If travel is
            // below Min, the value becomes Min.
            r.Set(f, Math.Max(range.Min, Math.Min(Math.Min(range.Max, travel), r.Get(f))));
        }
        // TopDz drops to one Apc step below Apc, with 0 as the floor. Apc 60 with step 1 gives
        // TopDz 59.
        if (r.TopDz >= r.Apc) r.TopDz = Math.Max(0, r.Apc - caps.Range(HEField.Apc).Step);
        // BottomDz shrinks until Apc sits on its edge. Travel 400 and Apc 380 give BottomDz 20.
        if (r.Apc > travel - r.BottomDz) r.BottomDz = Math.Max(0, travel - r.Apc);
        return r;
    }
}

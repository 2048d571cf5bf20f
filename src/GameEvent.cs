using System.Text.Json;

namespace DeviceBattery;

/// <summary>一条视觉事件:时刻、效果类型、颜色与大小。</summary>
readonly record struct GameEvent(double T, GameFx Kind, RGB Color, double Size = 1);

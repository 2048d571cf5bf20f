using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>HFD 系列一款键盘的型号信息。</summary>
internal sealed record WelnoraHfdModel(string Id, string Title, int Vid, int[] Pids, string Map, Func<string, bool> Name, string[] Boards);

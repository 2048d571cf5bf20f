/*
 * Builds 64-byte output frames for a clock keyboard and holds the choice lists and preset images
 * its settings refer to. `Frame` lays out the header, the payload and an optional XOR byte. `Utf8`
 * cuts text to a byte budget without splitting a character. `K20State` mirrors device settings:
 * its `Parse` methods read reply payloads at fixed offsets and ignore short ones, and `Clone`
 * copies the arrays so an edited copy leaves the original intact.
 */
using System.Drawing;
using System.Text;

namespace DeviceBattery;

/// <summary>
/// Win-K20 数字时钟键盘。
/// OUTPUT 报告 ID 0xBC,帧 64 字节:bc aa 01 校验标志 长度 类型(2 字节) 命令 data [xor]。
///   长度 = data 字节数 + 1(把命令字算进去);带校验时 xor 从校验标志算到 data 末尾。
/// </summary>
static class K20
{
  public const int Vid = 0x3837, Pid = 0x60C6;
  public const byte Rid = 0xBC;
  public static readonly byte[] Request = { 0, 1 };   // 帧类型(2 字节)
  public static readonly byte[] SetT = { 0, 2 }, UpImg = { 0, 3 }, Notify = { 0, 4 };
  public static readonly string[] LightModes = { "单色凝光", "幻彩逐浪", "氛围呼吸", "音乐律动", "炫彩漾波", "纯色旋影", "华光漫延" };
  public static readonly string[] EqModes = { "音乐模式", "游戏模式", "电影模式" };
  public static readonly string[] Themes = { "数字时钟", "音乐频谱", "校园日常", "职场生活", "可爱萌宠", "电玩游戏", "赛博科技", "网络热梗", "自定义图片" };
  /// <summary>
  /// Matched by index to `Themes`; both hold nine entries.
  /// </summary>
  public static readonly int[] PresetCounts = { 10, 4, 10, 10, 10, 10, 10, 10, 2 };
  /// <summary>
  /// Descending values; `SpeedLevel` maps `Cycle` to the nearest entry as a 1-based level.
  /// </summary>
  public static readonly byte[] Cycles = { 156, 56, 41, 26, 16, 11, 9, 6, 4, 2 };
  public static readonly (string, byte, byte, byte)[] Colors = {
    ("红", 255, 0, 0), ("橙", 255, 120, 0), ("黄", 255, 220, 0), ("绿", 0, 255, 0), ("青", 0, 255, 255),
    ("蓝", 0, 80, 255), ("紫", 170, 0, 255), ("粉", 255, 64, 219), ("白", 255, 255, 255) };
  public static readonly (int, string)[] LyricAnims = {
    (1, "下进上出"), (7, "上进下出"), (2, "中心开合"), (3, "左侧进出"), (4, "底部升降"),
    (5, "卷轴收起"), (8, "百叶窗"), (9, "交错显现"), (10, "打字机"), (11, "矩形展开"), (0, "随机") };

  public const int CustomTheme = 8, CustomIndex = 1;
  public static bool Present() => HidFind.Present(Vid, Pid);
  // type 是两字节帧类型,cmd 是单独的命令字
  public static byte[] Frame(byte[] type, byte cmd, byte[] p, bool check = false)
  {
    var f = new byte[64];
    byte cs = check ? (byte)1 : (byte)0;
    byte len = (byte)(p.Length + 1);
    f[0] = Rid; f[1] = 0xAA; f[2] = 0x01; f[3] = cs; f[4] = len; f[5] = type[0]; f[6] = type[1]; f[7] = cmd;
    // At most 55 payload bytes are copied, ending at index 62 and leaving index 63 for the XOR.
    for (int i = 0; i < Math.Min(p.Length, 55); i++) f[8 + i] = p[i];
    if (check)
    {
      // The XOR covers the flag, length, type, command and the whole payload, and lands directly
      // after the payload.
      byte x = (byte)(cs ^ len ^ type[0] ^ type[1] ^ cmd);
      foreach (var b in p) x ^= b;
      f[8 + p.Length] = x;
    }
    return f;
  }

  public static byte[] Utf8(string s, int n)   // 按 UTF-8 前 n 字节取,不能砍在码点中间
  {
    var b = new List<byte>();
    foreach (var r in s.EnumerateRunes())
    {
      var u = Encoding.UTF8.GetBytes(r.ToString());
      // Stops at the first character that would overflow. "aé" with n = 2 returns only the byte
      // for "a", because "é" takes two more bytes.
      if (b.Count + u.Length > n) break;
      b.AddRange(u);
    }
    return b.ToArray();
  }

  // 按资源名 k20presets.theme{主题}_{序号}_{kind} 找 png 或 gif
  public static Image? Preset(int theme, int i, string kind)
  {
    foreach (var ext in new[] { "png", "gif" })
    {
      // PNG is tried before GIF; a missing resource moves on to the next extension.
      using var s = KeyMap.Resource($"k20presets.theme{theme}_{i}_{kind}.{ext}"); if (s == null) continue;
      var ms = new MemoryStream(); s.CopyTo(ms); ms.Position = 0;
      return Image.FromStream(ms);   // MemoryStream 不 Dispose:Image 要一直用它
    }
    // Null when neither format exists for this theme and preset.
    return null;
  }
  public static bool HasSend(int theme, int i)
  { using var s = KeyMap.Resource($"k20presets.theme{theme}_{i}_send.gif") ?? KeyMap.Resource($"k20presets.theme{theme}_{i}_send.png"); return s != null; }
}

/// <summary>
/// Mutable copy of the device's settings; the defaults below apply until a `Parse` method
/// overwrites them.
/// </summary>
sealed class K20State
{
  public bool SmartLight, Voice;
  /// <summary>
  /// The default `Cycle` 56 equals `Cycles[1]`, so `SpeedLevel` starts at 2.
  /// </summary>
  public int WorkMode, EqMode, Brightness = 100, LightMode, Cycle = 56;
  public (byte, byte, byte) Color = (255, 255, 255);
  public bool ScreenOn = true;
  public (byte, byte, byte) ScreenColor = (255, 255, 255);
  public int ScreenMode;
  public int Theme;                                  // 0..8,对应 K20.Themes
  public bool[] ThemeOn = Enumerable.Repeat(true, 9).ToArray();   // 每个主题是否启用
  public int[] ThemeIndex = new int[9];             // 每个主题选的预设号
  public int LyricFont, LyricSize, LyricAlign = 1, LyricDir, LyricAnim = 2;
  public bool TextDynamic, TextLarge;
  public int TextAlign = 1, TextScroll = 1;
  public string Text = "";
  public string ImageName = "";                      // 自定义图片模式用
  public K20State Clone()
  {
    // `MemberwiseClone` would share the two arrays, so they are copied.
    var c = (K20State)MemberwiseClone();
    c.ThemeOn = (bool[])ThemeOn.Clone(); c.ThemeIndex = (int[])ThemeIndex.Clone();
    return c;
  }
  public int SpeedLevel
  {
    // The nearest entry wins, and ties keep the earlier index. For example, `Cycle` 30 is closer
    // to 26 (4) than to 41 (11), giving index 4, which is level 5.
    get { int i = 0; for (int k = 1; k < K20.Cycles.Length; k++) if (Math.Abs(K20.Cycles[k] - Cycle) < Math.Abs(K20.Cycles[i] - Cycle)) i = k; return i + 1; }
  }
  public void ParseBase(byte[] p)
  {
    // Short payloads leave the state unchanged, as in the other `Parse` methods.
    if (p.Length < 14) return;
    // Byte 0 packs flags: bit 7 is smart light, bit 6 is voice and the low nibble is the work
    // mode.
    SmartLight = (p[0] & 0x80) != 0; Voice = (p[0] & 0x40) != 0; WorkMode = p[0] & 0xF;
    EqMode = p[1]; LightMode = p[2]; Brightness = p[3]; Cycle = p[4]; Color = (p[11], p[12], p[13]);
  }
  public void ParseScreen(byte[] p)
  {
    if (p.Length < 24) return;
    // The screen colour is taken from bytes 2, 1, 3 in that order.
    ScreenOn = p[0] != 0; ScreenColor = (p[2], p[1], p[3]); ScreenMode = p[4]; Theme = p[5];
    // Themes 0–7 come from bytes 6–13 and 14–21; theme 8 is stored separately at bytes 22/23.
    for (int i = 0; i < 8; i++) { ThemeOn[i] = p[6 + i] != 0; ThemeIndex[i] = p[14 + i]; }
    ThemeOn[8] = p[22] != 0; ThemeIndex[8] = p[23];
  }
  public void ParseLyricSettings(byte[] p)
  {
    if (p.Length < 6) return;
    LyricFont = p[1]; LyricSize = p[2]; LyricAlign = p[3]; LyricDir = p[4]; LyricAnim = p[5];
  }
  public void ParseText(byte[] p)
  {
    if (p.Length < 7) return;
    TextDynamic = p[0] == 1; TextLarge = p[2] != 0; TextAlign = p[3]; TextScroll = p[5];
    // The length byte is clamped to what is present. Byte 6 = 10 with only 5 bytes after it
    // decodes 5 bytes.
    int n = Math.Min(p[6], p.Length - 7); Text = n > 0 ? Encoding.UTF8.GetString(p, 7, n) : "";
  }
}

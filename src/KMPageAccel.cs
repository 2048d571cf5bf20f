namespace DeviceBattery;

/// <summary>
/// Peldera 自己的窗口(WebView2)里按 Fn 层:层键是右 Alt / 右 Win 这类修饰键时,Alt+键 被当成快捷键交给宿主控件,
/// 页面收不到。这里定哪些键由宿主截住转给改键引擎。
/// </summary>
internal static class KMPageAccel
{
    /// <summary>层键的虚拟键码(查 GetAsyncKeyState 用);没有层键是 0。</summary>
    public static int LayerVk(int layer) => layer == 0 ? 0 : KMKeys.Get(layer)?.Vk ?? 0;

    /// <summary>宿主截不截这个键:层键按着、这个键在 Fn 层里有动作时截按下;截过的键松开也截。
    /// rep:截过还按着又来的按下(连发)。</summary>
    public static bool Grab(int layer, bool layerHeld, ICollection<int>? backed, int key, bool down, HashSet<int> grabbed, out bool rep)
    {
        rep = false;
        if (!down) return grabbed.Remove(key);
        if (layer == 0 || !layerHeld || backed == null || !backed.Contains(key)) return false;
        rep = !grabbed.Add(key);
        return true;
    }

    /// <summary>层键单独点一下要不要补发原键:修饰键系统已经收到了,不补。</summary>
    public static bool TapResend(int layer) => !KMKeys.IsModifier(layer);

    /// <summary>层键是 Alt / Win 时,用过 Fn 层要先发一个占位键,免得松开时弹出菜单栏 / 开始菜单。</summary>
    public static bool NeedMask(int layer) => layer is 226 or 227 or 230 or 231;
}

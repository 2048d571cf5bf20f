namespace DeviceBattery;

// 这次开机后推过灯光的键盘:写进键盘之前要先拔插一次,免得把 Peldera 的灯光一起存进去
internal static class AsusLightsGate
{
    /// <summary>
    /// Board ids that received live lighting since start; an id leaves only when the board is seen
    /// unplugged.
    /// </summary>
    private static readonly HashSet<string> pushed = [];

    public static void Pushed(string boardId)
    {
        lock (pushed) pushed.Add(boardId);
    }

    public static void DevicesChanged()
    {
        List<string> ids;
        lock (pushed) ids = pushed.ToList();
        foreach (var id in ids)
        {
            var board = Lights.All.FirstOrDefault(l => l.Board.Id == id)?.Board;
            bool present;
            // If the presence check throws, the board counts as present, so the block stays.
            try { present = board != null && board.Present(); } catch { present = true; }
            if (!present)
            {
                lock (pushed) pushed.Remove(id);
                AsusKbLink.LogTo(id, "键盘拔掉了:下次插上就是板载灯效,写进键盘可以放行");
            }
        }
    }

    public static string? Check(string boardId)
    {
        // asus-azoth also checks the asus-azoth-omni id, and is blocked by either.
        string[] ids = boardId == "asus-azoth" ? [boardId, "asus-azoth-omni"] : [boardId];
        if (Lights.All.Any(l => ids.Contains(l.Board.Id) && l.Player.Playing))
            return "Peldera 正在给这块键盘推灯光:先在灯效窗口停止,再拔插一次 USB(让键盘回到板载灯效)再写";
        lock (pushed)
        {
            if (ids.Any(pushed.Contains))
                return "这次开机后 Peldera 给这块键盘推过灯光:先停止灯效、拔插一次 USB(让键盘回到板载灯效)再写,不然当前的 Peldera 灯光会被一起存进键盘";
        }
        return null;
    }
}

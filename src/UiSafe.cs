namespace DeviceBattery;

static class UiSafe
{
    /// BeginInvoke 对释放中的 control 会抛 ObjectDisposedException;从工作线程回调时包住,不然忘了写一句就是一次托盘崩溃。
    public static void Post(Control c, Action a)
    {
        if (c is null || c.IsDisposed || !c.IsHandleCreated) return;
        // ObjectDisposedException derives from InvalidOperationException, so a handle destroyed
        // after the check is also caught here.
        try { c.BeginInvoke(a); } catch (InvalidOperationException) { }
    }
}

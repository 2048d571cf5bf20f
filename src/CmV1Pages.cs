namespace DeviceBattery;

/// <summary>Chooses which pages of a paged frame need sending.</summary>
static class CmV1Pages
{
    /// <summary>All pages when nothing is confirmed yet; otherwise the pages from 1 on that differ from the confirmed ones, or all of them from 1 on when <paramref name="fullRefresh"/> is set.</summary>
    public static IEnumerable<int> ToSend(byte[][] frame, byte[][]? confirmed, bool fullRefresh = false)
    {
        if (confirmed == null) return Enumerable.Range(0, frame.Length);
        // Page 0 is sent only while nothing is confirmed.
        return Enumerable.Range(1, frame.Length - 1).Where(page => fullRefresh || !frame[page].AsSpan().SequenceEqual(confirmed[page]));
    }
}

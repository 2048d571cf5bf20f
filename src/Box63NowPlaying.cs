namespace DeviceBattery;

/// <summary>
/// Title of the track Windows' media session is playing now, or null when nothing plays. It is read
/// through NowPlaying in the background at most once a second, so a caller on the frame path never waits.
/// </summary>
internal static class Box63NowPlaying
{
    static volatile string? title;
    static double readAt = -100;
    static int reading;

    internal static string? Title()
    {
        var now = Now.Seconds;
        if (now - readAt >= 1 && Interlocked.Exchange(ref reading, 1) == 0)
        {
            readAt = now;
            NowPlaying.ReadAsync().ContinueWith(t =>
            {
                title = t.Status == TaskStatus.RanToCompletion && t.Result is { Playing: true } np ? np.Title : null;
                reading = 0;
            });
        }
        return title;
    }
}

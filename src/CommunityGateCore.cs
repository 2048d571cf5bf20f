namespace DeviceBattery;

/// <summary>Community inline gate — testable core (PHASE-98 / #622).</summary>
internal static class CommunityGateCore {
    public static bool Visible(bool dev, bool rcCommunity, string serverMode)
        => dev || (rcCommunity && serverMode == "open");

    /// <summary>
    /// A clock that has gone backwards (nowMs &lt; lastPollMs) or a lastPollMs of zero or less
    /// forces a poll. The default interval is 600,000 ms, which is ten minutes.
    /// </summary>
    public static bool ShouldPoll(bool rcCommunity, long lastPollMs, long nowMs,
        bool force, long intervalMs = 600_000) =>
        rcCommunity && (force || lastPollMs <= 0 || nowMs - lastPollMs >= intervalMs
                                || nowMs < lastPollMs);

    /// <summary>返回 "open"/"readonly"/"closed"，schema 违规或非 string → null（fail closed，PHASE-98 codex）。</summary>
    public static string? ParseState(string body) {
        try {
            // A null body becomes an empty string, which fails to parse and falls through to null.
            using var doc = System.Text.Json.JsonDocument.Parse(body ?? "");
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("communityState", out var s)
                && s.ValueKind == System.Text.Json.JsonValueKind.Object
                && s.TryGetProperty("mode", out var m)
                && m.ValueKind == System.Text.Json.JsonValueKind.String) {
                var v = m.GetString();
                if (v is "open" or "readonly" or "closed") return v;
            }
        } catch { }
        return null;
    }
}

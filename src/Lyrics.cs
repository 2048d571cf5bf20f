/*
 * Fetches time-stamped lyrics for the current track from a web search API and returns them as
 * (seconds, text) pairs sorted by time. FetchAsync searches by title and artist, keeps the
 * best-scoring song, downloads its LRC text and passes it to Parse, which reads the time tags and
 * cleans each line with Clean. Any exception along the way yields an empty list.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DeviceBattery;

static class Lyrics
{
    /// <summary>
    /// One client is shared by all requests, with an 8-second timeout; the static constructor sets
    /// its referrer header before the first request.
    /// </summary>
    static readonly HttpClient http = Compat.NewHttp(TimeSpan.FromSeconds(8));
    static readonly Regex Tag = new(@"\[(\d+):(\d+(?:\.\d+)?)\]");
    static Lyrics()
    {
        http.DefaultRequestHeaders.Referrer = new Uri("https://music.163.com");
    }

    public static async Task<List<(double t, string text)>> FetchAsync(NowPlaying np)
    {
        try
        {
            var q = Uri.EscapeDataString(np.Title + " " + np.Artist);
            var search = System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync($"https://music.163.com/api/search/get/web?s={q}&type=1&limit=10"))?["result"]?["songs"]?.AsArray();
            if (search == null) return new();
            // Rank: title match + artist hit + duration closeness; title and artist must both hit.
            double Score(System.Text.Json.Nodes.JsonNode s)
            {
                string t = s["name"]?.GetValue<string>() ?? "";
                double dur = (s["duration"]?.GetValue<double>() ?? 0) / 1000.0;
                var artists = s["artists"]?.AsArray().Select(a => a?["name"]?.GetValue<string>() ?? "").ToList() ?? new List<string>();
                double titleScore = t == np.Title ? 2 : (t.Contains(np.Title) || np.Title.Contains(t)) ? 1 : 0;
                double artistScore = artists.Any(a => a.Length > 0 && np.Artist.Contains(a)) ? 3 : 0;
                double durScore = np.Duration > 0 && Math.Abs(dur - np.Duration) < 3 ? 2 : 0;
                // Example: an exact title (2), an artist hit (3) and a duration within 3 seconds
                // (2) give 7, while a title hit with no artist hit gives 0.
                return titleScore == 0 || artistScore == 0 ? 0 : titleScore + artistScore + durScore;
            }
            var id = search.OrderByDescending(Score).FirstOrDefault();
            // Score is computed again because the ordering does not keep it; a top score of 0
            // means no song matched both title and artist.
            if (id == null || Score(id) <= 0) return new();
            var lrc = System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync($"https://music.163.com/api/song/lyric?id={id["id"]}&lv=1&tv=-1"))?["lrc"]?["lyric"]?.GetValue<string>() ?? "";
            return Parse(lrc);
        }
        catch { return new(); }
    }

    public static List<(double t, string text)> Parse(string lrc)
    {
        var list = new List<(double, string)>();
        foreach (var line in lrc.Split('\n'))
        {
            var ms = Tag.Matches(line);
            if (ms.Count == 0) continue;
            // The text follows the last tag, so "[00:12.5][01:30]Hi" yields two entries, at 12.5
            // and 90 seconds, both reading "Hi".
            var last = ms[^1];
            string text = Clean(line[(last.Index + last.Length)..]);
            // Drop credit lines like "作词: ...".
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[^\s：:]{1,12}\s*[：:]")) continue;
            foreach (Match m in ms)
                list.Add((double.Parse(m.Groups[1].Value) * 60 + double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), text));
        }
        // Sorting is needed because lines with several tags add entries out of time order.
        return list.OrderBy(x => x.Item1).ToList();
    }

    // Keeps only CJK, kana, CJK punctuation, full-width and printable ASCII characters.
    public static string Clean(string s)
    {
        var keep = new System.Text.StringBuilder();
        foreach (var rune in s.EnumerateRunes())
        {
            // Runes are used so characters outside the basic plane arrive whole; none of the
            // ranges include them, so they are dropped.
            int c = rune.Value;
            bool ok = (c is (>= 0x4E00 and <= 0x9FFF) or (>= 0x3000 and <= 0x30FF) or (>= 0x3400 and <= 0x4DBF) or (>= 0xFF00 and <= 0xFFEF)
                          or (>= 0x20 and <= 0x7E));
            if (ok) keep.Append(rune.ToString());
        }
        return keep.ToString().Trim();
    }
}

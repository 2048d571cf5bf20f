using System.Text.Json;
using System.Text.RegularExpressions;

namespace DeviceBattery;

internal static class AgentFxErrors
{
    /// <summary>
    /// The embedded table maps an English message or template to text per language.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> Load()
    {
        using Stream stream = typeof(AgentFxErrors).Assembly.GetManifestResourceStream("fx.error-text.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }
    static readonly Dictionary<string, Dictionary<string, string>> Table = Load();

    internal static string Detail(string message)
    {
        string key = message;
        string[] args = Array.Empty<string>();
        // Patterns are tried in order and the first match wins. The broad "does not use" pattern
        // must stay last. Captured groups fill {0}, {1}, and so on.
        foreach ((string pattern, string template) in new[] {
            ("^Allowed range (.+) … (.+); received (.+)$", "Allowed range {0} … {1}; received {2}"),
            ("^Allowed size (.+)u … (.+)u$", "Allowed size {0}u … {1}u"),
            ("^At most (\\d+) layers; received (\\d+)$", "At most {0} layers; received {1}"),
            ("^Use 1–(\\d+) characters without control characters$", "Use 1–{0} characters without control characters"),
            ("^Choose: (.+)$", "Choose: {0}"), ("^(.+) does not use (.+)$", "{0} does not use {1}")})
        {
            Match match = Regex.Match(message, pattern);
            if (match.Success) { key = template; args = match.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray(); break; }
        }
        // These prefixes replace any pattern match as the lookup key.
        foreach (string prefix in new[] { "Unknown field", "Unknown key name", "Unknown key group" })
            if (message.StartsWith(prefix + ":", StringComparison.Ordinal)) key = prefix;
        // An unknown message falls back to the "Invalid field" text, and a missing language falls
        // back to "zh".
        Dictionary<string, string> text = Table.TryGetValue(key, out var hit) ? hit : Table["Invalid field"];
        string result = text.TryGetValue(L10n.Lang, out string? value) ? value : text["zh"];
        for (int i = 0; i < args.Length; i++) result = result.Replace("{" + i + "}", args[i]);
        return result;
    }
}

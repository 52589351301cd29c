/*
 * Looks up lyrics for a track on a public lyrics search API and returns a JSON string:
 * {synced:[[seconds,text],…]}, {plain:text}, {none:true}, or {none:true,error:true} on any
 * failure. Non-error results are cached per title and artist for the process lifetime, so a miss
 * is never fetched again but a failure is.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace YTMusic;

static class Lyrics
{
    static readonly HttpClient Http = CreateClient();
    static readonly Dictionary<string, string> Cache = new();

    static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("YTMusicDesktop/1.0");
        return c;
    }

    public static async Task<string> FindAsync(string title, string artist, double dur)
    {
        string key = title + "|" + artist;
        // The cache is shared across concurrent calls, so every read and write holds its lock.
        lock (Cache) if (Cache.TryGetValue(key, out var hit)) return hit;
        string result = JsonSerializer.Serialize(new { none = true });
        try
        {
            // "Song (Official Video)" becomes "Song", while brackets without one of these words,
            // such as "(Live)", stay.
            string cleanTitle = Regex.Replace(title, @"\s*[\(\[].*?(official|video|audio|lyric|visuali[sz]er|remaster).*?[\)\]]", "", RegexOptions.IgnoreCase).Trim();
            // "A feat. B" and "A & B" both give "A".
            string first = artist.Split(new[] { " & ", ", ", " x ", " feat" }, StringSplitOptions.None)[0].Trim();
            string url = (Environment.GetEnvironmentVariable("YTMUSIC_LYRICS_URL") ?? "https://lrclib.net/api/search") + "?track_name=" + Uri.EscapeDataString(cleanTitle) + "&artist_name=" + Uri.EscapeDataString(first);
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            JsonElement? best = null;
            double bestScore = double.MaxValue;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                bool hasSynced = item.TryGetProperty("syncedLyrics", out var synced) && synced.ValueKind == JsonValueKind.String;
                double d = item.TryGetProperty("duration", out var dd) && dd.ValueKind == JsonValueKind.Number ? dd.GetDouble() : 0;
                // Lower is better: the seconds of duration mismatch, or 5 when either duration is
                // unknown, plus 3 without synced lyrics. For a 200 s track, synced lyrics at 203 s
                // score 3 and beat plain lyrics at 201 s scoring 4. Ties keep the earlier row.
                double score = (dur > 0 && d > 0 ? Math.Abs(d - dur) : 5) + (hasSynced ? 0 : 3);
                if (score < bestScore) { bestScore = score; best = item.Clone(); }
            }
            // A score of 12 or more, such as plain lyrics 10 s off (13), leaves the result as
            // none.
            if (best is { } row && bestScore < 12)
            {
                if (row.TryGetProperty("syncedLyrics", out var synced) && synced.ValueKind == JsonValueKind.String)
                    result = JsonSerializer.Serialize(new { synced = ParseLrc(synced.GetString()!) });
                else if (row.TryGetProperty("plainLyrics", out var plain) && plain.ValueKind == JsonValueKind.String)
                    result = JsonSerializer.Serialize(new { plain = plain.GetString() });
            }
        }
        catch { return JsonSerializer.Serialize(new { none = true, error = true }); }
        lock (Cache) Cache[key] = result;
        return result;
    }

    /// <summary>
    /// "[01:23.45] Hello" becomes [83.45, "Hello"], and lines without a leading minutes:seconds tag
    /// are skipped. The invariant culture keeps '.' as the decimal point on any locale.
    /// </summary>
    static List<object[]> ParseLrc(string lrc)
    {
        var lines = new List<object[]>();
        foreach (var raw in lrc.Split('\n'))
        {
            var m = Regex.Match(raw, @"^\[(\d+):(\d+(?:\.\d+)?)\](.*)$");
            if (!m.Success) continue;
            double t = int.Parse(m.Groups[1].Value) * 60 + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            lines.Add(new object[] { Math.Round(t, 2), m.Groups[3].Value.Trim() });
        }
        return lines;
    }
}

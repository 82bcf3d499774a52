// Stand-in for the RecDown download engine: the media library, read off the top of the download
// folder, with an index of what this engine downloaded kept in library.json.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RecDown.Engine;

static class Library
{
    static readonly string[] videoTypes = [".mp4", ".mkv", ".webm", ".mov", ".avi", ".m4v", ".flv", ".ts"];
    static readonly string[] audioTypes = [".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus"];

    /// <summary>library.json: index (file name → title, link, site, addedAt) and hidden file names.</summary>
    static readonly JsonObject state = Store.Read("library.json");
    static JsonObject Index => state["index"] as JsonObject ?? (JsonObject)(state["index"] = new JsonObject());
    static JsonArray Hidden => state["hidden"] as JsonArray ?? (JsonArray)(state["hidden"] = new JsonArray());

    /// <summary>Rewritten on every change: the app watches this file to reload its library.</summary>
    public static void Save() => Store.Write("library.json", state);

    public static void Record(DownloadTask t)
    {
        Index[Path.GetFileName(t.File!)] = new JsonObject
        {
            ["title"] = t.Title,
            ["link"] = t.Link,
            ["site"] = t.Site,
            ["addedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        Save();
    }

    public static JsonObject List(string search, string kind)
    {
        var all = Entries();
        var found = new JsonArray();
        foreach (var entry in all.Where(e => kind == "all" || Json.Str(e, "kind") == kind))
        {
            if (search.Length > 0)
            {
                if (MatchOf(entry, search) is not { } match) continue;
                entry["match"] = match;
            }
            found.Add(entry);
        }
        return new JsonObject { ["total"] = all.Count, ["folder"] = Prefs.DownloadFolder, ["entries"] = found };
    }

    public static JsonObject Hide(string id)
    {
        if (!Hidden.Any(h => h?.GetValue<string>() == id)) Hidden.Add(id);
        Save();
        return [];
    }

    public static JsonObject Forget(string id)
    {
        Index.Remove(id);
        foreach (var h in Hidden.Where(h => h?.GetValue<string>() == id).ToList()) Hidden.Remove(h);
        Save();
        return [];
    }

    public static JsonArray FindCues(string id, string search)
    {
        var entry = Entries().FirstOrDefault(e => Json.Str(e, "id") == id) ?? throw new EngineError("素材库里没有这个文件");
        return [.. TranscriptsOf(entry).SelectMany(Cues)
            .Where(c => c.Text.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select(c => (JsonNode)new JsonObject { ["start"] = c.Start, ["text"] = c.Text })];
    }

    /// <summary>The media files at the top of the download folder that are not hidden, newest first.</summary>
    static List<JsonObject> Entries()
    {
        var folder = new DirectoryInfo(Prefs.DownloadFolder);
        if (!folder.Exists) return [];
        var files = folder.GetFiles();
        var hidden = Hidden.Select(h => h?.GetValue<string>()).ToHashSet();
        var entries = new List<JsonObject>();
        foreach (var file in files)
        {
            var ext = file.Extension.ToLowerInvariant();
            var kind = videoTypes.Contains(ext) ? "video" : audioTypes.Contains(ext) ? "audio" : null;
            if (kind == null || hidden.Contains(file.Name)) continue;
            var known = Index[file.Name];
            var baseName = Path.GetFileNameWithoutExtension(file.Name);
            var entry = new JsonObject
            {
                ["id"] = file.Name,
                ["path"] = file.FullName,
                ["title"] = Json.StrOrNull(known, "title") ?? baseName,
                ["kind"] = kind,
                ["ext"] = ext.TrimStart('.'),
                ["bytes"] = file.Length,
                ["addedAt"] = known != null ? Json.Long(known, "addedAt") : new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds(),
                ["folder"] = folder.FullName,
                ["transcripts"] = new JsonArray([.. files
                    .Where(f => f.Extension.ToLowerInvariant() is ".srt" or ".vtt" && f.Name.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase))
                    .Select(f => (JsonNode)f.FullName)]),
            };
            // Files this engine did not download have no link or site.
            if (Json.StrOrNull(known, "link") is { } link) entry["link"] = link;
            if (Json.StrOrNull(known, "site") is { } site) entry["site"] = site;
            entries.Add(entry);
        }
        return [.. entries.OrderByDescending(e => Json.Num(e, "addedAt"))];
    }

    static IEnumerable<string> TranscriptsOf(JsonObject entry) => Json.Arr(entry, "transcripts").Select(t => t!.GetValue<string>());

    /// <summary>A title, link or file name hit first; else the first transcript cue that holds the text.</summary>
    static JsonObject? MatchOf(JsonObject entry, string search)
    {
        if (new[] { Json.Str(entry, "title"), Json.Str(entry, "link"), Json.Str(entry, "id") }
            .Any(s => s.Contains(search, StringComparison.OrdinalIgnoreCase)))
            return new JsonObject { ["field"] = "title" };
        foreach (var cue in TranscriptsOf(entry).SelectMany(Cues))
            if (cue.Text.Contains(search, StringComparison.OrdinalIgnoreCase))
                return new JsonObject { ["field"] = "transcript", ["snippet"] = cue.Text, ["time"] = cue.Start };
        return null;
    }

    /// <summary>
    /// The cues of an SRT or VTT file: a block of lines around one "start --> end" line, its text
    /// the lines after it with their markup tags taken out.
    /// </summary>
    static IEnumerable<(double Start, string Text)> Cues(string path)
    {
        string content;
        try { content = File.ReadAllText(path); }
        catch (IOException) { yield break; }
        foreach (var block in Regex.Split(content.Replace("\r\n", "\n"), @"\n\s*\n"))
        {
            var lines = block.Split('\n');
            var timing = Array.FindIndex(lines, l => l.Contains("-->"));
            if (timing < 0 || Seconds(lines[timing].Split("-->")[0].Trim()) is not { } start) continue;
            var text = Regex.Replace(string.Join(" ", lines.Skip(timing + 1).Select(l => l.Trim())), "<[^>]*>", "").Trim();
            if (text.Length > 0) yield return (start, text);
        }
    }

    /// <summary>"01:02:03,500", "01:02:03.500" or "02:03.500" in seconds.</summary>
    static double? Seconds(string stamp)
    {
        var parts = stamp.Replace(',', '.').Split(':');
        double total = 0;
        foreach (var part in parts)
        {
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return null;
            total = total * 60 + value;
        }
        return parts.Length is 2 or 3 ? total : null;
    }
}

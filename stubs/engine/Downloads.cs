// Stand-in for the RecDown download engine: the download tasks. Each link is fetched as it is with
// HttpClient; there is no site parsing. A link that answers an HLS master playlist offers its
// variants as the qualities to choose from, and the one taken is downloaded segment by segment.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RecDown.Engine;

/// <summary>One quality of a master playlist; Segments is null while the site withholds it.</summary>
sealed record Variant(int Height, string Url, List<string>? Segments);

/// <summary>A failure found anywhere in a transfer, to be shown on its task.</summary>
sealed class TaskFailure((string Kind, string Title, string Hint, string Detail) failure) : Exception(failure.Detail)
{
    public (string Kind, string Title, string Hint, string Detail) Failure { get; } = failure;
}

sealed class DownloadTask(string id, string link)
{
    public string Id { get; } = id;
    public string Link { get; } = link;
    public string Status = "queued";
    public string? Title, File, Part, Message;
    public long Received, Total;
    public double Speed;
    public double? Remaining;
    public JsonObject? Failure;
    /// <summary>The qualities of a master playlist, null for a plain file; Name is the file it becomes.</summary>
    public List<Variant>? Variants;
    public Variant? Chosen;
    public string? Name;
    public bool ChoiceHeld;
    public long? ChoiceDeadline;
    /// <summary>The pieces (the chosen variant's segments, or the one plain file) written whole into the .part.</summary>
    public int PiecesDone;
    public long DoneBytes;
    public long CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>Set while a transfer runs, and cleared only when its worker has let go of the .part file.</summary>
    public CancellationTokenSource? Worker;

    public string Site => Uri.TryCreate(Link, UriKind.Absolute, out var uri) ? uri.Host : "";

    /// <summary>The highest quality the site lets through.</summary>
    public int? DefaultHeight => Variants?.Where(v => v.Segments != null).Max(v => (int?)v.Height);

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["id"] = Id,
            ["link"] = Link,
            ["site"] = Site,
            ["status"] = Status,
            ["fileExists"] = File != null && System.IO.File.Exists(File),
            ["receivedBytes"] = Received,
            ["totalBytes"] = Total,
            ["bytesPerSecond"] = Speed,
            ["createdAt"] = CreatedAt,
            ["choiceHeld"] = ChoiceHeld,
        };
        // Unknown values are left out rather than sent as zero or empty.
        if (Title != null) o["displayTitle"] = Title;
        if (File != null) o["file"] = File;
        if (Total > 0) o["fraction"] = Math.Min(1, (double)Received / Total);
        // The size of a variant is only known once all of it is in, so its segments count instead.
        else if (Chosen?.Segments is { Count: > 0 } segments) o["fraction"] = (double)PiecesDone / segments.Count;
        if (Variants != null)
        {
            var info = new JsonObject
            {
                ["options"] = new JsonArray([.. Variants.Where(v => v.Segments != null).OrderByDescending(v => v.Height)
                    .Select(v => (JsonNode)new JsonObject { ["height"] = v.Height, ["label"] = $"{v.Height}p" })]),
                ["locked"] = new JsonArray([.. Variants.Where(v => v.Segments == null)
                    .Select(v => (JsonNode)new JsonObject { ["name"] = $"{v.Height}p", ["reason"] = "login" })]),
            };
            if (DefaultHeight is { } height) info["defaultHeight"] = height;
            o["info"] = info;
        }
        if (Chosen != null) o["chosenHeight"] = Chosen.Height;
        if (ChoiceDeadline is { } deadline) o["choiceDeadline"] = deadline;
        if (Remaining is { } left) o["remainingSeconds"] = left;
        if (Message != null) o["message"] = Message;
        if (Failure != null) o["failure"] = Failure.DeepClone();
        if (Accounts.Account(Link) is { } account) o["account"] = account;
        return o;
    }
}

static class Downloads
{
    /// <summary>Newest first, as every downloads notice lists them.</summary>
    static readonly List<DownloadTask> tasks = [];
    static readonly HashSet<string> dismissed = [];
    static readonly HttpClient http = new();
    static Timer? ticker;
    static int nextId;

    public static IEnumerable<DownloadTask> All => tasks;

    public static void Start()
    {
        lock (Program.Gate) Changed();
        // Progress is sent about twice a second while anything transfers; a choice whose deadline
        // has passed takes the default.
        ticker = new Timer(_ =>
        {
            lock (Program.Gate)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var due = tasks.Where(t => t.Status == "choosing" && !t.ChoiceHeld && t.ChoiceDeadline <= now).ToList();
                foreach (var t in due) Take(t, t.DefaultHeight!.Value);
                if (due.Count > 0) Pump();
                if (due.Count > 0 || tasks.Any(t => t.Status is "resolving" or "downloading")) Changed();
            }
        }, null, 500, 500);
    }

    public static void StopAll()
    {
        ticker?.Dispose();
        lock (Program.Gate)
            foreach (var t in tasks) t.Worker?.Cancel();
    }

    public static void Changed()
        => Program.Notice("downloads", new JsonObject { ["items"] = new JsonArray([.. tasks.Select(t => (JsonNode)t.ToJson())]) });

    static List<string> Links(string text)
        => [.. Regex.Matches(text, @"https?://[^\s""'<>，。；、！？（）]+")
            .Select(m => m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']'))
            .Distinct()];

    public static JsonObject Add(string text)
    {
        var links = Links(text);
        var added = 0;
        foreach (var link in links.Where(l => tasks.All(t => t.Link != l)))
        {
            tasks.Insert(0, new DownloadTask((++nextId).ToString(), link));
            added++;
        }
        if (added > 0)
        {
            Pump();
            Changed();
        }
        return new JsonObject { ["added"] = added, ["recognized"] = links.Count > 0 };
    }

    public static JsonObject Clipboard(string text)
        => new() { ["links"] = new JsonArray([.. Links(text).Where(l => !dismissed.Contains(l) && tasks.All(t => t.Link != l)).Select(l => (JsonNode)l)]) };

    public static JsonObject Dismiss(IEnumerable<string> links)
    {
        dismissed.UnionWith(links);
        return [];
    }

    public static JsonObject Act(string method, string id, int height)
    {
        var t = tasks.FirstOrDefault(x => x.Id == id) ?? throw new EngineError("找不到这个任务");
        switch (method)
        {
            case "pause" when Pausable(t):
                t.Status = "paused";
                t.Worker?.Cancel();
                break;
            case "resume" when t.Status == "paused":
                t.Status = "queued";
                break;
            case "cancel" when Pausable(t) || t.Status == "paused":
                t.Status = "cancelled";
                t.Received = t.Total = 0;
                t.Worker?.Cancel();
                if (t.Worker == null) DeletePart(t);
                break;
            case "retry" when t.Status is "failed" or "cancelled" || t.Status == "finished" && !System.IO.File.Exists(t.File):
                t.Status = "queued";
                t.Received = t.Total = 0;
                t.File = t.Title = t.Message = t.Name = null;
                t.Failure = null;
                t.Variants = null;
                t.Chosen = null;
                t.ChoiceHeld = false;
                t.ChoiceDeadline = null;
                t.PiecesDone = 0;
                t.DoneBytes = 0;
                break;
            case "remove":
                tasks.Remove(t);
                t.Status = "removed";
                t.Worker?.Cancel();
                if (t.Worker == null) DeletePart(t);
                break;
            case "hold" when t.Status == "choosing":
                t.ChoiceHeld = true;
                break;
            case "choose" when t.Status == "choosing":
                Take(t, height);
                break;
            case "hold" or "choose":
                throw new EngineError("这个任务现在不用选画质");
            default:
                throw new EngineError("这个任务现在不能这样做");
        }
        Pump();
        Changed();
        return [];
    }

    static bool Pausable(DownloadTask t) => t.Status is "queued" or "resolving" or "choosing" or "downloading";

    public static JsonObject ActAll(string method)
    {
        foreach (var t in tasks.ToList())
        {
            if (method == "pauseAll" && Pausable(t))
            {
                t.Status = "paused";
                t.Worker?.Cancel();
            }
            else if (method == "resumeAll" && t.Status == "paused") t.Status = "queued";
            else if (method == "clearFinished" && t.Status is "finished" or "failed" or "cancelled") tasks.Remove(t);
        }
        Pump();
        Changed();
        return [];
    }

    /// <summary>Starts the oldest queued tasks while fewer than maxConcurrent transfers run.</summary>
    public static void Pump()
    {
        var running = tasks.Count(t => t.Worker != null);
        var max = Prefs.MaxConcurrent;
        // A task whose last worker is still letting go of its .part file waits for that worker.
        foreach (var t in Enumerable.Reverse(tasks).Where(t => t.Status == "queued" && t.Worker == null).ToList())
        {
            if (running++ >= max) break;
            t.Status = "resolving";
            t.Worker = new CancellationTokenSource();
            var token = t.Worker.Token;
            _ = Task.Run(() => Transfer(t, token));
        }
    }

    /// <summary>
    /// Writes the task's pieces into its .part, going on from where a pause left it, then moves the
    /// .part to its file. A link that turns out to be a master playlist is resolved instead.
    /// </summary>
    static async Task Transfer(DownloadTask t, CancellationToken token)
    {
        FileStream? part = null;
        try
        {
            string folder;
            string? name;
            List<string> pieces;
            lock (Program.Gate)
            {
                folder = Prefs.DownloadFolder;
                t.Part ??= Path.Combine(folder, $".recdown-{t.Id}.part");
                // Without its .part a task starts over.
                if (!System.IO.File.Exists(t.Part)) t.Received = t.DoneBytes = t.PiecesDone = 0;
                pieces = t.Chosen?.Segments ?? [t.Link];
                name = t.Chosen != null ? t.Name : null;
            }
            var buffer = new byte[81920];
            var clock = Stopwatch.StartNew();
            long window = 0;
            void Count(int n)
            {
                lock (Program.Gate)
                {
                    t.Received += n;
                    window += n;
                    // Speed is measured over half-second windows, so it follows the transfer.
                    if (clock.ElapsedMilliseconds >= 500)
                    {
                        t.Speed = window * 1000.0 / clock.ElapsedMilliseconds;
                        t.Remaining = t.Total > 0 && t.Speed > 0 ? Math.Max(0, t.Total - t.Received) / t.Speed : null;
                        window = 0;
                        clock.Restart();
                    }
                }
            }
            for (var i = t.PiecesDone; i < pieces.Count; i++)
            {
                using var response = await Get(pieces[i], t.Received - t.DoneBytes, token);
                if (!response.IsSuccessStatusCode) throw new TaskFailure(HttpFailure(response.StatusCode, t.Site));
                await using var body = await response.Content.ReadAsStreamAsync(token);
                var head = Array.Empty<byte>();
                if (name == null)
                {
                    if (response.Content.Headers.ContentType?.MediaType == "text/html")
                        throw new TaskFailure(("unsupported", "这是一个网页，不是视频文件", "复制视频文件本身的地址再试", "服务器返回的是 text/html"));
                    if (t.Received == 0)
                    {
                        (var master, head) = await Sniff(response, body, token);
                        if (master != null)
                        {
                            var source = response.RequestMessage?.RequestUri ?? new Uri(t.Link);
                            await Resolve(t, master, source, Path.ChangeExtension(FileNameOf(response, t.Link), ".ts"), token);
                            return;
                        }
                    }
                    name = FileNameOf(response, t.Link);
                }
                if (part == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(t.Part)!);
                    part = new FileStream(t.Part, FileMode.OpenOrCreate, FileAccess.Write);
                }
                lock (Program.Gate)
                {
                    if (token.IsCancellationRequested) return;
                    // A server that ignores the range sends the whole piece again, so it is written anew.
                    if (response.StatusCode != HttpStatusCode.PartialContent) t.Received = t.DoneBytes;
                    if (t.Chosen == null)
                        t.Total = response.Content.Headers.ContentLength is { } length ? t.Received + length : 0;
                    if (t.Status != "downloading")
                    {
                        t.Status = "downloading";
                        t.Title ??= Path.GetFileNameWithoutExtension(name);
                        Changed();
                    }
                }
                // Bytes past the count were written by a transfer stopped mid-write.
                part.SetLength(t.Received);
                part.Position = t.Received;

                await part.WriteAsync(head, token);
                Count(head.Length);
                int n;
                while ((n = await body.ReadAsync(buffer, token)) > 0)
                {
                    await part.WriteAsync(buffer.AsMemory(0, n), token);
                    Count(n);
                }
                lock (Program.Gate)
                {
                    t.DoneBytes = t.Received;
                    t.PiecesDone = i + 1;
                }
            }
            await part!.DisposeAsync();
            part = null;

            lock (Program.Gate)
            {
                if (token.IsCancellationRequested) return;
                var target = FreeName(folder, name!);
                Directory.CreateDirectory(folder);
                System.IO.File.Move(t.Part, target);
                t.Status = "finished";
                t.File = target;
                t.Title = Path.GetFileNameWithoutExtension(target);
                t.Part = null;
                t.Total = t.Received;
                Library.Record(t);
                AfterDownload(target);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (TaskFailure e)
        {
            lock (Program.Gate)
                if (!token.IsCancellationRequested) Fail(t, e.Failure);
        }
        catch (HttpRequestException e)
        {
            lock (Program.Gate)
                if (!token.IsCancellationRequested)
                    Fail(t, ("network", "网络连接失败", "检查网络连接后点「重试」", e.Message));
        }
        catch (Exception e)
        {
            lock (Program.Gate)
                if (!token.IsCancellationRequested)
                    Fail(t, ("unknown", "下载失败", "", e.Message));
        }
        finally
        {
            if (part != null) await part.DisposeAsync();
            lock (Program.Gate)
            {
                t.Worker = null;
                t.Speed = 0;
                t.Remaining = null;
                // A paused task keeps its .part to go on from; the others will not need it.
                if (t.Status is "failed" or "cancelled" or "removed") DeletePart(t);
                Pump();
                Changed();
            }
        }
    }

    /// <summary>A GET with the saved cookies of the address's site, from offset on when that is above 0.</summary>
    static async Task<HttpResponseMessage> Get(string url, long offset, CancellationToken token)
    {
        string? cookie;
        lock (Program.Gate) cookie = Accounts.CookieHeader(url);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (cookie != null) request.Headers.TryAddWithoutValidation("Cookie", cookie);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
    }

    /// <summary>
    /// The text of the answer when it is an HLS master playlist, else null; and the bytes read to
    /// tell, which the caller writes first. A playlist is known by its content type, a .m3u8 path
    /// or its first line, and is a master when it lists variants.
    /// </summary>
    static async Task<(string? Master, byte[] Head)> Sniff(HttpResponseMessage response, Stream body, CancellationToken token)
    {
        var first = new byte[7];
        var head = first[..await body.ReadAtLeastAsync(first, first.Length, false, token)];
        var type = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
        var path = response.RequestMessage?.RequestUri?.AbsolutePath ?? "";
        if (type is "application/vnd.apple.mpegurl" or "application/x-mpegurl"
            || path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) || head.AsSpan().SequenceEqual("#EXTM3U"u8))
        {
            var read = new MemoryStream();
            read.Write(head);
            await body.CopyToAsync(read, token);
            head = read.ToArray();
            var text = Encoding.UTF8.GetString(head);
            if (text.Contains("#EXT-X-STREAM-INF")) return (text, []);
        }
        return (null, head);
    }

    /// <summary>Asks each variant of the master playlist for its segments, then offers the qualities.</summary>
    static async Task Resolve(DownloadTask t, string master, Uri source, string name, CancellationToken token)
    {
        var variants = new List<Variant>();
        var lines = master.Split('\n').Select(l => l.Trim()).ToArray();
        for (var i = 0; i < lines.Length; i++)
        {
            // A variant with no RESOLUTION (audio only) has no height to offer.
            if (!lines[i].StartsWith("#EXT-X-STREAM-INF:") || Regex.Match(lines[i], @"RESOLUTION=\d+x(\d+)") is not { Success: true } size) continue;
            var uri = lines.Skip(i + 1).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
            if (uri != null) variants.Add(await Probe(int.Parse(size.Groups[1].Value), new Uri(source, uri).AbsoluteUri, token));
        }
        lock (Program.Gate)
        {
            if (token.IsCancellationRequested) return;
            t.Variants = [.. variants.DistinctBy(v => v.Height)];
            t.Name = name;
            t.Title = Path.GetFileNameWithoutExtension(name);
            if (t.DefaultHeight is not { } height) Fail(t, HttpFailure(HttpStatusCode.Forbidden, t.Site));
            else if (Json.Bool(Prefs.Get(), "askQuality"))
            {
                t.Status = "choosing";
                t.ChoiceDeadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 10;
            }
            else Take(t, height);
        }
    }

    /// <summary>A variant with the segments of its media playlist, or with none when the site answers 401 or 403.</summary>
    static async Task<Variant> Probe(int height, string url, CancellationToken token)
    {
        using var response = await Get(url, 0, token);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new(height, url, null);
        if (!response.IsSuccessStatusCode) throw new TaskFailure(HttpFailure(response.StatusCode, new Uri(url).Host));
        var source = response.RequestMessage?.RequestUri ?? new Uri(url);
        var lines = (await response.Content.ReadAsStringAsync(token)).Split('\n').Select(l => l.Trim());
        return new(height, url, [.. lines.Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => new Uri(source, l).AbsoluteUri)]);
    }

    /// <summary>Takes one of the open qualities; the task then waits for a transfer slot.</summary>
    static void Take(DownloadTask t, int height)
    {
        t.Chosen = t.Variants?.FirstOrDefault(v => v.Height == height && v.Segments != null) ?? throw new EngineError("没有这个画质");
        t.Status = "queued";
        t.ChoiceDeadline = null;
    }

    /// <summary>After a login, the choosing tasks of that site ask their locked qualities again.</summary>
    public static void AskLockedAgain(string account)
    {
        foreach (var t in tasks.Where(t => t.Status == "choosing" && Accounts.IdOf(t.Link) == account))
        {
            var variants = t.Variants!;
            _ = Task.Run(async () =>
            {
                try
                {
                    var asked = new List<Variant>();
                    foreach (var v in variants) asked.Add(v.Segments != null ? v : await Probe(v.Height, v.Url, CancellationToken.None));
                    lock (Program.Gate)
                    {
                        // A task paused, retried or already started meanwhile keeps what it has.
                        if (t.Status != "choosing" || t.Variants != variants) return;
                        t.Variants = asked;
                        Changed();
                    }
                }
                catch (Exception e) { Console.Error.WriteLine("重新读取画质失败：" + e.Message); }
            });
        }
    }

    /// <summary>The afterDownload pref: open the file, or show it in the file manager.</summary>
    static void AfterDownload(string file)
    {
        var after = Json.Str(Prefs.Get(), "afterDownload");
        try
        {
            if (after == "open") Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })?.Dispose();
            // Only explorer can show the file selected; elsewhere its folder is opened.
            else if (after == "reveal")
                Process.Start(OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"")
                    : new ProcessStartInfo(Path.GetDirectoryName(file)!) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) { Console.Error.WriteLine("下载完成后的操作失败：" + e.Message); }
    }

    static void Fail(DownloadTask t, (string Kind, string Title, string Hint, string Detail) failure)
    {
        t.Status = "failed";
        t.Message = failure.Detail;
        t.Failure = new JsonObject
        {
            ["kind"] = failure.Kind,
            ["title"] = failure.Title,
            ["hint"] = failure.Hint,
            ["detail"] = failure.Detail,
            ["suggestsCookies"] = failure.Kind == "login",
        };
    }

    static (string, string, string, string) HttpFailure(HttpStatusCode code, string site)
    {
        var detail = $"HTTP {(int)code} {code}";
        return code switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                ("login", "需要登录才能下载", $"在 RecDown 里登录 {site} 后点「重试」", detail),
            HttpStatusCode.NotFound or HttpStatusCode.Gone =>
                ("removed", "视频不存在或已被删除", "打开网页看看链接还在不在", detail),
            _ => ("http", $"服务器返回了错误（{(int)code}）", "稍后点「重试」", detail),
        };
    }

    static void DeletePart(DownloadTask t)
    {
        try { if (System.IO.File.Exists(t.Part)) System.IO.File.Delete(t.Part); }
        catch (IOException e) { Console.Error.WriteLine("删不掉 " + t.Part + "：" + e.Message); }
        t.Part = null;
    }

    /// <summary>The server's file name, else the link's last path segment, else the host.</summary>
    static string FileNameOf(HttpResponseMessage response, string link)
    {
        var name = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        if (string.IsNullOrWhiteSpace(name) && Uri.TryCreate(link, UriKind.Absolute, out var uri))
            name = Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? "").Trim('/');
        if (string.IsNullOrWhiteSpace(name)) name = new Uri(link).Host;
        foreach (var c in Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']))
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>name, else "name (2)", "name (3)"… whichever is not taken yet.</summary>
    static string FreeName(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        for (var i = 2; System.IO.File.Exists(path); i++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        return path;
    }
}

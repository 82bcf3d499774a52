// Stand-in for the RecDown download engine: the download tasks. Each link is fetched as it is with
// HttpClient; there is no site parsing and no quality choice.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RecDown.Engine;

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
    public long CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>Set while a transfer runs, and cleared only when its worker has let go of the .part file.</summary>
    public CancellationTokenSource? Worker;

    public string Site => Uri.TryCreate(Link, UriKind.Absolute, out var uri) ? uri.Host : "";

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
            ["choiceHeld"] = false,
        };
        // Unknown values are left out rather than sent as zero or empty.
        if (Title != null) o["displayTitle"] = Title;
        if (File != null) o["file"] = File;
        if (Total > 0) o["fraction"] = Math.Min(1, (double)Received / Total);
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
        // Progress is sent about twice a second while anything transfers.
        ticker = new Timer(_ =>
        {
            lock (Program.Gate)
                if (tasks.Any(t => t.Status is "resolving" or "downloading")) Changed();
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

    public static JsonObject Act(string method, string id)
    {
        var t = tasks.FirstOrDefault(x => x.Id == id) ?? throw new EngineError("找不到这个任务");
        switch (method)
        {
            case "pause" when t.Status is "queued" or "resolving" or "downloading":
                t.Status = "paused";
                t.Worker?.Cancel();
                break;
            case "resume" when t.Status == "paused":
                t.Status = "queued";
                break;
            case "cancel" when t.Status is "queued" or "resolving" or "downloading" or "paused":
                t.Status = "cancelled";
                t.Received = t.Total = 0;
                t.Worker?.Cancel();
                if (t.Worker == null) DeletePart(t);
                break;
            case "retry" when t.Status is "failed" or "cancelled" || t.Status == "finished" && !System.IO.File.Exists(t.File):
                t.Status = "queued";
                t.Received = t.Total = 0;
                t.File = t.Title = t.Message = null;
                t.Failure = null;
                break;
            case "remove":
                tasks.Remove(t);
                t.Status = "removed";
                t.Worker?.Cancel();
                if (t.Worker == null) DeletePart(t);
                break;
            // The stand-in reads no quality lists, so no task ever waits for a choice.
            case "hold" or "choose":
                throw new EngineError("这个任务不需要选画质");
            default:
                throw new EngineError("这个任务现在不能这样做");
        }
        Pump();
        Changed();
        return [];
    }

    public static JsonObject ActAll(string method)
    {
        foreach (var t in tasks.ToList())
        {
            if (method == "pauseAll" && t.Status is "queued" or "resolving" or "downloading")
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

    static async Task Transfer(DownloadTask t, CancellationToken token)
    {
        FileStream? part = null;
        try
        {
            string folder, link = t.Link;
            string? cookie;
            long offset;
            lock (Program.Gate)
            {
                folder = Prefs.DownloadFolder;
                cookie = Accounts.CookieHeader(link);
                t.Part ??= Path.Combine(folder, $".recdown-{t.Id}.part");
                offset = System.IO.File.Exists(t.Part) ? t.Received : 0;
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, link);
            if (cookie != null) request.Headers.TryAddWithoutValidation("Cookie", cookie);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                lock (Program.Gate) if (!token.IsCancellationRequested) Fail(t, HttpFailure(response.StatusCode, t.Site));
                return;
            }
            if (response.Content.Headers.ContentType?.MediaType == "text/html")
            {
                lock (Program.Gate)
                    if (!token.IsCancellationRequested)
                        Fail(t, ("unsupported", "这是一个网页，不是视频文件", "复制视频文件本身的地址再试", "服务器返回的是 text/html"));
                return;
            }
            // A server that ignores the range sends the whole file again, so it is written anew.
            if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
            var name = FileNameOf(response, link);
            Directory.CreateDirectory(Path.GetDirectoryName(t.Part)!);
            part = new FileStream(t.Part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
            lock (Program.Gate)
            {
                if (token.IsCancellationRequested) return;
                t.Status = "downloading";
                t.Received = offset;
                t.Total = response.Content.Headers.ContentLength is { } length ? offset + length : 0;
                t.Title = Path.GetFileNameWithoutExtension(name);
                Changed();
            }

            await using var body = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[81920];
            var clock = Stopwatch.StartNew();
            long window = 0;
            int n;
            while ((n = await body.ReadAsync(buffer, token)) > 0)
            {
                await part.WriteAsync(buffer.AsMemory(0, n), token);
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
            await part.DisposeAsync();
            part = null;

            lock (Program.Gate)
            {
                if (token.IsCancellationRequested) return;
                var target = FreeName(folder, name);
                Directory.CreateDirectory(folder);
                System.IO.File.Move(t.Part, target);
                t.Status = "finished";
                t.File = target;
                t.Title = Path.GetFileNameWithoutExtension(target);
                t.Part = null;
                t.Total = t.Received;
                Library.Record(t);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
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

// Stand-in for the RecDown download engine, not the real one: it answers the app's requests as
// shared/engine-protocol.md describes, one JSON object per line on stdin and stdout, and keeps its
// files in the data folder it shares with the app.
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecDown.Engine;

static class Program
{
    /// <summary>Every piece of engine state is read and changed under this one lock.</summary>
    public static readonly object Gate = new();

    public static readonly string DataDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RecDown");

    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    static readonly object output = new();
    static readonly StreamWriter stdout = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    // Chinese text stays readable when the engine is driven by hand.
    static readonly JsonSerializerOptions lineOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static int Main(string[] args)
    {
        if (args.FirstOrDefault() != "app")
        {
            Console.Error.WriteLine("用法：recdown app");
            return 2;
        }
        Directory.CreateDirectory(DataDirectory);
        Downloads.Start();
        var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while (stdin.ReadLine() is { } line)
            if (!string.IsNullOrWhiteSpace(line)) Handle(line);
        Downloads.StopAll();
        return 0;
    }

    static void Handle(string line)
    {
        JsonObject? request;
        try { request = JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { request = null; }
        if (request == null)
        {
            Console.Error.WriteLine("看不懂的请求：" + line);
            return;
        }
        var method = Json.Str(request, "method");
        var reply = new JsonObject { ["id"] = request["id"]?.DeepClone() };
        try
        {
            lock (Gate) reply["result"] = Dispatch(method, request["params"]);
        }
        catch (EngineError e) { reply["error"] = e.Message; }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            reply["error"] = "出错了：" + e.Message;
        }
        Send(reply);
        if (method == "shutdown")
        {
            Downloads.StopAll();
            Environment.Exit(0);
        }
    }

    static JsonNode? Dispatch(string method, JsonNode? p) => method switch
    {
        "add" => Downloads.Add(Json.Str(p, "text")),
        "clipboard" => Downloads.Clipboard(Json.Str(p, "text")),
        "dismissClipboard" => Downloads.Dismiss(Json.Arr(p, "links").Select(l => l!.GetValue<string>())),
        "pause" or "resume" or "cancel" or "retry" or "hold" or "remove" or "choose" => Downloads.Act(method, Json.Str(p, "id"), (int)Json.Num(p, "height")),
        "pauseAll" or "resumeAll" or "clearFinished" => Downloads.ActAll(method),
        "library" => Library.List(Json.Str(p, "search"), Json.Str(p, "kind", "all")),
        "libraryHide" => Library.Hide(Json.Str(p, "id")),
        "libraryForget" => Library.Forget(Json.Str(p, "id")),
        "libraryCues" => Library.FindCues(Json.Str(p, "id"), Json.Str(p, "search")),
        "prefs" => Prefs.Get(),
        "setPref" => Prefs.Set(Json.Str(p, "key"), p?["value"]),
        "logins" => Accounts.Logins(),
        "saveLogin" => Accounts.SaveLogin(Json.Str(p, "id"), p?["cookies"] as JsonArray ?? []),
        "removeLogin" => Accounts.RemoveLogin(Json.Str(p, "id")),
        "account" => Accounts.Account(Json.Str(p, "url")),
        "mcp" => Mcp.Info(Json.Str(p, "client")),
        "mcpInstall" => Mcp.Install(Json.Str(p, "client")),
        // The stand-in has no update server to ask.
        "checkUpdate" => new JsonObject { ["available"] = false, ["version"] = Version, ["url"] = "", ["notes"] = "" },
        "shutdown" => new JsonObject(),
        _ => throw new EngineError("不认识的请求：" + method),
    };

    /// <summary>A notice: an "event" line with no id.</summary>
    public static void Notice(string name, JsonObject? fields = null)
    {
        var line = fields ?? new JsonObject();
        line["event"] = name;
        Send(line);
    }

    // The reply and notice writers share stdout, so each line goes out whole.
    static void Send(JsonObject line)
    {
        var text = line.ToJsonString(lineOptions);
        lock (output) stdout.WriteLine(text);
    }
}

/// <summary>A failed action; its message goes back to the app as the reply's error.</summary>
sealed class EngineError(string message) : Exception(message);

/// <summary>The engine's JSON files in the data folder.</summary>
static class Store
{
    /// <summary>The JSON files, and the config snippet shown to the user, are written indented.</summary>
    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static JsonObject Read(string name)
    {
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(Program.DataDirectory, name))) as JsonObject ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }

    public static void Write(string name, JsonNode node)
    {
        Directory.CreateDirectory(Program.DataDirectory);
        File.WriteAllText(Path.Combine(Program.DataDirectory, name), node.ToJsonString(Indented));
    }
}

static class Prefs
{
    static readonly JsonObject values = Store.Read("prefs.json");

    /// <summary>Each choice pref, the name of its list, and the list; the first is the default.</summary>
    static readonly (string Key, string List, JsonArray Items)[] choices =
    [
        ("youTubeQuality", "youTubeQualities", Choices(("best", "最高画质"), ("1080", "1080p"), ("720", "720p"), ("480", "480p"))),
        ("afterDownload", "afterDownloadOptions", Choices(("nothing", "什么都不做"), ("reveal", "在文件夹中显示"), ("open", "打开文件"))),
        ("cookieBrowser", "cookieBrowsers", Choices(("none", "不读取"), ("edge", "Edge 浏览器"), ("chrome", "Chrome 浏览器"), ("firefox", "Firefox 浏览器"))),
    ];

    static JsonObject Defaults()
    {
        var prefs = new JsonObject
        {
            ["downloadFolder"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), "Downloads", "RecDown"),
            ["maxConcurrent"] = 3,
            ["askQuality"] = true,
            ["watchClipboard"] = true,
            ["autoUpdate"] = true,
        };
        foreach (var c in choices) prefs[c.Key] = Json.Str(c.Items[0], "id");
        return prefs;
    }

    static JsonArray Choices(params (string Id, string Label)[] items)
        => [.. items.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["label"] = c.Label })];

    public static string DownloadFolder => Json.Str(Get(), "downloadFolder");
    public static int MaxConcurrent => (int)Json.Num(Get(), "maxConcurrent", 3);

    /// <summary>The defaults, overlaid with what the user set, and the choice lists.</summary>
    public static JsonObject Get()
    {
        var prefs = Defaults();
        foreach (var (key, value) in values)
            if (prefs.ContainsKey(key)) prefs[key] = value?.DeepClone();
        foreach (var c in choices) prefs[c.List] = c.Items.DeepClone();
        return prefs;
    }

    public static JsonObject Set(string key, JsonNode? value)
    {
        if (!Defaults().ContainsKey(key)) throw new EngineError("没有这个设置：" + key);
        values[key] = value?.DeepClone();
        Store.Write("prefs.json", values);
        // More room may start queued tasks; another folder is another library.
        if (key == "maxConcurrent") Downloads.Pump();
        if (key == "downloadFolder") Library.Save();
        return Get();
    }
}

// Stand-in for the RecDown download engine: hooking the engine into an AI assistant's MCP config.
// It only writes the config entry; the stand-in has no MCP server behind "recdown mcp".
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecDown.Engine;

static class Mcp
{
    const string ClientId = "claudeDesktop", ClientName = "Claude Desktop";

    static string ClientFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Claude");
    static string ConfigPath => Path.Combine(ClientFolder, "claude_desktop_config.json");
    static string EnginePath => Environment.ProcessPath ?? "recdown";

    static JsonObject Entry() => new() { ["command"] = EnginePath, ["args"] = new JsonArray("mcp") };

    static void Check(string client)
    {
        if (client != ClientId) throw new EngineError("不认识这个 AI 助手：" + client);
    }

    /// <summary>The config as it is on disk: null when missing, a JsonException when it is not a JSON object.</summary>
    static JsonObject? ReadConfig()
    {
        if (!File.Exists(ConfigPath)) return null;
        return JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject ?? throw new JsonException("不是 JSON 对象");
    }

    public static JsonObject Info(string client)
    {
        Check(client);
        string status;
        try
        {
            var installed = ReadConfig()?["mcpServers"]?["recdown"];
            status = !Directory.Exists(ClientFolder) ? "clientMissing"
                : installed == null ? "notInstalled"
                : Json.Str(installed, "command") == EnginePath ? "installed"
                : "outdated";
        }
        catch (JsonException) { status = "unreadable"; }
        var programs = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Programs"),
        };
        return new JsonObject
        {
            ["clients"] = new JsonArray(new JsonObject { ["id"] = ClientId, ["name"] = ClientName }),
            ["name"] = ClientName,
            ["status"] = status,
            ["configPath"] = ConfigPath,
            ["snippet"] = new JsonObject { ["mcpServers"] = new JsonObject { ["recdown"] = Entry() } }
                .ToJsonString(Store.Indented),
            ["restartHint"] = $"写入后要完全退出 {ClientName}（包括托盘图标）再打开，才会生效。",
            ["installedLocation"] = programs.Any(p => p.Length > 0 && EnginePath.StartsWith(p, StringComparison.OrdinalIgnoreCase)),
            ["agentPrompt"] = "你可以用 RecDown 下载视频：把视频链接交给 recdown 工具，下载好的文件和字幕都在 RecDown 的素材库里。",
            ["canInstall"] = status != "unreadable",
        };
    }

    public static JsonObject Install(string client)
    {
        Check(client);
        JsonObject config;
        try { config = ReadConfig() ?? []; }
        catch (JsonException) { throw new EngineError("配置文件读不懂，请手动粘贴"); }
        if (config["mcpServers"] is not JsonObject servers) config["mcpServers"] = servers = [];
        servers["recdown"] = Entry();
        Directory.CreateDirectory(ClientFolder);
        File.WriteAllText(ConfigPath, config.ToJsonString(Store.Indented));
        return new JsonObject { ["message"] = $"已写入，重新打开 {ClientName} 后生效。", ["info"] = Info(client) };
    }
}

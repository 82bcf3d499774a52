using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Microsoft.Win32;

namespace RecDown;

public partial class App : Application
{
    /// <summary>The engine's prefs object; null until the engine has answered once.</summary>
    public static JsonNode? Prefs { get; set; }

    /// <summary>Shared with the engine, which keeps library.json and its other files here.</summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RecDown");

    public static string VersionDisplay =>
        "RecDown " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RegisterProtocol();
        // The window subscribes to the engine's notices in its constructor, before the engine
        // starts, so neither the first snapshot nor a start failure is missed. It is shown once
        // the engine runs: showing activates it, and its clipboard check asks the engine.
        var main = new MainWindow();
        EngineClient.Shared.Start();
        main.Show();
        // Started by the bookmarklet as recdown://add?text=<page address>.
        var link = e.Args.FirstOrDefault(a => a.StartsWith("recdown:", StringComparison.OrdinalIgnoreCase));
        if (link != null && Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
            HttpUtility.ParseQueryString(uri.Query)["text"] is { Length: > 0 } text)
            main.Downloads.Submit(text);

        try { Prefs = await EngineClient.Shared.Call("prefs"); }
        catch (Exception error) { Log.Write("读取设置失败：" + error.Message); }
        await main.Library.RefreshCount();
        if (Json.Bool(Prefs, "autoUpdate")) await Updater.Check(main, false);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stop awaits the engine's reply, which must not need this (blocked) UI thread.
        Task.Run(EngineClient.Shared.Stop).Wait();
        base.OnExit(e);
    }

    /// <summary>recdown:// opens this exe with the address as its argument; written at every start
    /// so a moved install still answers.</summary>
    static void RegisterProtocol()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\recdown");
            key.SetValue("", "URL:RecDown");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception error) { Log.Write("注册 recdown:// 失败：" + error.Message); }
    }
}

using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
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

    // One app per user: two engines on one data folder would overwrite each other's files, so a
    // second start hands its text to the first over this pipe and exits before any engine starts.
    static readonly string instanceName = "RecDown-" + Environment.UserName;
    static Mutex? instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Started by the bookmarklet as recdown://add?text=<page address>.
        var link = e.Args.FirstOrDefault(a => a.StartsWith("recdown:", StringComparison.OrdinalIgnoreCase));
        var text = link != null && Uri.TryCreate(link, UriKind.Absolute, out var uri) ? HttpUtility.ParseQueryString(uri.Query)["text"] : null;
        instance = new Mutex(true, instanceName, out var first);
        if (!first)
        {
            HandOver(text);
            Shutdown();
            return;
        }
        RegisterProtocol();
        // The window subscribes to the engine's notices in its constructor, before the engine
        // starts, so neither the first snapshot nor a start failure is missed. It is shown once
        // the engine runs: showing activates it, and its clipboard check asks the engine.
        var main = new MainWindow();
        EngineClient.Shared.Start();
        main.Show();
        Listen(main);
        if (!string.IsNullOrEmpty(text)) main.Downloads.Submit(text);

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

    /// <summary>Sends this start's text (empty when it has none) to the running app.</summary>
    static void HandOver(string? text)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", instanceName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The running app may still be starting and not listening yet.
            pipe.Connect(5000);
            // This start was just opened by the user, so it may hand the foreground on.
            Native.AllowSetForegroundWindow(-1);
            using var writer = new StreamWriter(pipe);
            writer.Write(text ?? "");
        }
        catch (Exception error) { Log.Write("交给已打开的 RecDown 失败：" + error.Message); }
    }

    /// <summary>Takes each later start's text: brings the window to the front and submits it.</summary>
    static async void Listen(MainWindow main)
    {
        try
        {
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(instanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                var text = await new StreamReader(pipe).ReadToEndAsync();
                if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                main.Activate();
                if (text.Length > 0) main.Downloads.Submit(text);
            }
        }
        catch (Exception error) { Log.Write("接收第二次启动的链接失败：" + error.Message); }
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

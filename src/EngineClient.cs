/*
 * Runs the download engine as a child process and talks to it over redirected stdin and stdout,
 * one JSON object per line. Start launches the process and routes each stdout line to Receive.
 * Call writes a request with a fresh id and parks a TaskCompletionSource in pending, and Receive
 * completes it when the matching reply arrives. Event lines are marshalled to the UI dispatcher
 * and raised as Event. pending and nextId are guarded by gate. OnExited fails every waiting call
 * and, unless Stop has set stopping, restarts the engine up to three times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;

namespace RecDown;

// 界面进程与下载引擎进程讲话。
// 两行 JSON 一来一回：
//   {"id": 1, "method": "add", "params": {...}}
//   {"id": 1, "result": {...}}   或   {"id": 1, "error": "..."}
// 引擎没有 id 的行是主动通知（"event": ...），界面把它转给监听者。
public sealed class EngineClient
{
    public static EngineClient Shared { get; } = new();

    public event Action<string, JsonObject>? Event;      // 引擎主动推来的状态
    public event Action<string>? Failed;                 // 引擎彻底起不来了
    public string? StartError { get; private set; }

    Process? process;
    StreamWriter? input;
    int nextId;
    readonly Dictionary<int, TaskCompletionSource<JsonNode?>> pending = new();
    readonly object gate = new();

    public static string ExecutablePath
    {
        get
        {
            // When RECDOWN_ENGINE is set and non-empty it overrides the bundled engine path under
            // the app's base directory.
            var fromEnv = Environment.GetEnvironmentVariable("RECDOWN_ENGINE");
            if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
            return Path.Combine(AppContext.BaseDirectory, "engine", "recdown.exe");
        }
    }

    public void Start()
    {
        var exe = ExecutablePath;
        // A missing executable is reported through StartError and Failed rather than thrown, so
        // input stays null and a later Call throws with this message.
        if (!File.Exists(exe))
        {
            StartError = "找不到下载引擎：" + exe + "。请重新安装 RecDown。";
            Failed?.Invoke(StartError);
            return;
        }

        // The engine is started with the "app" argument, and all three streams use UTF-8 without a
        // byte-order mark, so no BOM is written ahead of the first request line.
        var startInfo = new ProcessStartInfo(exe, "app")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new System.Text.UTF8Encoding(false),
            StandardErrorEncoding = new System.Text.UTF8Encoding(false),
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";   // 名字里的表情符号

        var p = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // A null Data marks the end of the stream, so it is skipped.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) Receive(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) EngineLog.Write(e.Data); };
        p.Exited += (_, _) => OnExited(p);
        try
        {
            p.Start();
        }
        catch (Exception e)
        {
            StartError = "下载引擎启动失败：" + e.Message;
            Failed?.Invoke(StartError);
            return;
        }
        // process and input are assigned only after the process has started and reading has begun,
        // so Call keeps failing until the engine is fully wired. AutoFlush sends each request line
        // at once instead of leaving it buffered.
        Native.KillWithUs(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        process = p;
        input = p.StandardInput;
        input.AutoFlush = true;
        StartError = null;
        Log.Write($"引擎已启动 pid={p.Id}");
    }

    void OnExited(Process p)
    {
        // Every outstanding call is failed here, so awaiting callers don't sit out their full
        // timeout.
        lock (gate)
        {
            foreach (var kv in pending)
                kv.Value.TrySetException(new EngineException("下载引擎已退出"));
            pending.Clear();
        }
        if (stopping) return;
        Log.Write($"引擎意外退出 code={(p.HasExited ? p.ExitCode : -1)}");
        // The restart runs on the UI thread. With restarts at 0, 1 and 2, the engine restarts
        // after 800 ms and "restarted" is raised. The fourth unexpected exit finds restarts at 3
        // and raises Failed instead.
        Application.Current?.Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            var n = restarts++;
            if (n >= 3)
            {
                Failed?.Invoke("下载引擎反复退出，请重新打开 RecDown。");
                return;
            }
            await Task.Delay(800);
            Start();
            Event?.Invoke("restarted", new JsonObject());
        }));
    }

    int restarts;
    bool stopping;

    void Receive(string line)
    {
        JsonObject? msg;
        // Unparseable lines go to engine.log, while valid JSON that is not an object is dropped
        // silently.
        try { msg = JsonNode.Parse(line) as JsonObject; }
        catch { EngineLog.Write("看不懂的输出：" + line); return; }
        if (msg == null) return;
        // event is checked before id, so a line carrying both is treated as a notification.
        if (msg["event"] is JsonValue ev)
        {
            var name = ev.GetValue<string>();
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => Event?.Invoke(name, msg)));
            return;
        }
        // Replies are ignored if they lack an integer id or if their id is no longer pending, for
        // example after a timeout or after an exit already failed the call.
        if (!(msg["id"] is JsonValue idv) || !idv.TryGetValue<int>(out var id)) return;
        TaskCompletionSource<JsonNode?>? tcs;
        lock (gate) pending.Remove(id, out tcs);
        if (tcs == null) return;
        // An error field wins over result. The result is deep-cloned so the caller gets a node
        // detached from the parsed message.
        if (msg["error"] is { } err) tcs.TrySetException(new EngineException(err.GetValue<string>()));
        else tcs.TrySetResult(msg["result"]?.DeepClone());
    }

    // 超时/错误由调用方决定要不要说话
    public async Task<JsonNode?> Call(string method, object? parameters = null, int timeoutSeconds = 60)
    {
        // A null input means Start never succeeded, and StartError then explains why when it is
        // set.
        var w = input ?? throw new EngineException(StartError ?? "下载引擎没有运行");
        // RunContinuationsAsynchronously keeps the caller's continuation off the stdout reader
        // thread that completes the task.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        lock (gate)
        {
            // The entry is registered before writing, so even a fast reply finds it. Ids start at
            // 1.
            id = ++nextId;
            pending[id] = tcs;
        }

        var request = new JsonObject
        {
            ["id"] = id,
            ["method"] = method,
        };
        if (parameters != null)
            request["params"] = JsonSerializer.SerializeToNode(parameters);

        try
        {
            // Locking the writer keeps concurrent callers from interleaving two request lines.
            lock (w) w.WriteLine(request.ToJsonString());
        }
        catch (Exception e)
        {
            lock (gate) pending.Remove(id);
            throw new EngineException("下载引擎没有响应：" + e.Message);
        }

        // On timeout the entry is removed, so a late reply is dropped. With the default 60 s, a
        // reply at 61 s is ignored by Receive.
        var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds)));
        if (done != tcs.Task)
        {
            lock (gate) pending.Remove(id);
            throw new EngineException("下载引擎没有响应（" + method + "）");
        }
        return await tcs.Task;
    }

    /// <summary>
    /// Failures are only logged, never surfaced to the caller.
    /// </summary>
    public async void Send(string method, object? parameters = null)
    {
        try
        {
            await Call(method, parameters);
        }
        catch (Exception e)
        {
            Log.Write(method + " 失败：" + e.Message);
        }
    }

    public async Task Stop()
    {
        // stopping is set first so the exit caused by shutdown does not trigger a restart. The
        // engine gets 8 s to answer, then 2 s to exit after stdin closes, before its whole process
        // tree is killed.
        stopping = true;
        try { await Call("shutdown", timeoutSeconds: 8); } catch { }
        try
        {
            input?.Close();
            if (process != null && !process.WaitForExit(2000)) process.Kill(true);
        }
        catch { }
    }
}

public sealed class EngineException : Exception
{
    public EngineException(string message) : base(message) { }
}

internal static class EngineLog
{
    static readonly object gate = new();

    /// <summary>
    /// Appends one timestamped line under a shared lock. Past 4,000,000 bytes, engine.log becomes
    /// engine.log.old, replacing the previous one. Any I/O failure is swallowed.
    /// </summary>
    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Log.Directory);
                var path = Path.Combine(Log.Directory, "engine.log");
                if (File.Exists(path) && new FileInfo(path).Length > 4_000_000)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {line}\n");
            }
        }
        catch { }
    }
}

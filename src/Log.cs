using System;
using System.IO;

namespace RecDown;

/// <summary>界面自己的日志：app.log，和引擎的 engine.log 放在一起。</summary>
internal static class Log
{
    static readonly object gate = new();

    public static string Directory => Path.Combine(App.DataDirectory, "logs");

    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, "app.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}\n");
            }
        }
        // Like EngineLog, a failing log must never take the caller down with it.
        catch { }
    }
}

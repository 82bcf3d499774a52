using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.VisualBasic.FileIO;

namespace RecDown;

/// <summary>交给 Windows 去做的事：打开、显示、剪贴板、回收站。</summary>
internal static class Shell
{
    // These run straight from click handlers, so a file that is gone or a clipboard held by
    // another program is logged instead of taking the app down.
    public static void Open(string path) => Run(new ProcessStartInfo(path) { UseShellExecute = true });

    public static void OpenUrl(string url) => Run(new ProcessStartInfo(url) { UseShellExecute = true });

    public static void Reveal(string path) => Run(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\""));

    public static void OpenFolder(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { Directory.CreateDirectory(path); }
        catch (Exception e) { Log.Write("建文件夹失败：" + e.Message); }
        Open(path);
    }

    public static void Copy(string text)
    {
        try { Clipboard.SetText(text); }
        catch (Exception e) { Log.Write("复制失败：" + e.Message); }
    }

    /// <summary>Each file that exists goes to the recycle bin; a failure throws to the caller.</summary>
    public static void Recycle(IEnumerable<string> paths)
    {
        foreach (var path in paths)
            if (File.Exists(path))
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }

    static void Run(ProcessStartInfo info)
    {
        try { Process.Start(info)?.Dispose(); }
        catch (Exception e) { Log.Write($"打开 {info.FileName} 失败：{e.Message}"); }
    }
}

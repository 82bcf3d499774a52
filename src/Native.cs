using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RecDown;

/// <summary>几个 WPF 自己做不到的 Windows 调用。</summary>
internal static class Native
{
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    /// <summary>-1 lets any process take the foreground that this one holds.</summary>
    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll")]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info, int length);

    [DllImport("kernel32.dll")]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimitInformation
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    const int JobObjectExtendedLimitInformation = 9;
    const uint KillOnJobClose = 0x2000;
    const int DwmUseImmersiveDarkMode = 20;

    // The job handle is never closed: Windows closes it when this process ends, however it ends,
    // and kill-on-close then takes the engine with it.
    static IntPtr job;

    public static void KillWithUs(Process process)
    {
        try
        {
            if (job == IntPtr.Zero)
            {
                var created = CreateJobObject(IntPtr.Zero, null);
                var info = new ExtendedLimitInformation { LimitFlags = KillOnJobClose };
                if (created == IntPtr.Zero ||
                    !SetInformationJobObject(created, JobObjectExtendedLimitInformation, ref info, Marshal.SizeOf(info)))
                    return;
                job = created;
            }
            AssignProcessToJobObject(job, process.Handle);
        }
        catch (Exception e) { Log.Write("KillWithUs 失败：" + e.Message); }
    }

    /// <summary>Shrinks and moves the window so it stays inside the work area, less the margin.</summary>
    public static void FitToWorkArea(Window window, double margin)
    {
        var area = SystemParameters.WorkArea;
        window.MaxWidth = Math.Max(0, area.Width - 2 * margin);
        window.MaxHeight = Math.Max(0, area.Height - 2 * margin);
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, window.MaxWidth);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, window.MaxHeight);
        if (!double.IsNaN(window.Left))
            window.Left = Math.Clamp(window.Left, area.Left + margin, Math.Max(area.Left + margin, area.Right - margin - window.Width));
        if (!double.IsNaN(window.Top))
            window.Top = Math.Clamp(window.Top, area.Top + margin, Math.Max(area.Top + margin, area.Bottom - margin - window.Height));
    }

    public static void UseDarkTitleBar(Window window, bool dark)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var value = dark ? 1 : 0;
        try { DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int)); }
        catch (Exception e) { Log.Write("深色标题栏失败：" + e.Message); }
    }
}

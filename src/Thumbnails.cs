using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RecDown.API;

/// <summary>资源管理器给的缩略图，按路径记住，同一个文件不用再问一次。</summary>
internal static class Thumbnails
{
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(Size size, int flags, out IntPtr bitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Size
    {
        public int Width, Height;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, [In] ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr handle);

    // SIIGBF_THUMBNAILONLY: a file without a thumbnail gives nothing rather than its type's icon.
    const int ThumbnailOnly = 0x8;

    static readonly Dictionary<string, ImageSource?> cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Null when the shell has no thumbnail for the file.</summary>
    public static ImageSource? Get(string path, int size = 320)
    {
        if (cache.TryGetValue(path, out var known)) return known;
        ImageSource? image = null;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory);
            if (factory.GetImage(new Size { Width = size, Height = size }, ThumbnailOnly, out var bitmap) == 0)
            {
                try
                {
                    var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    image = source;
                }
                finally { DeleteObject(bitmap); }
            }
            Marshal.ReleaseComObject(factory);
        }
        catch (Exception e) { Log.Write("读缩略图失败：" + e.Message); }
        cache[path] = image;
        return image;
    }

    /// <summary>The file is gone or replaced; the next Get asks the shell again.</summary>
    public static void Forget(string path) => cache.Remove(path);
}

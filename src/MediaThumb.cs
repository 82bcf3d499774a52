using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RecDown.API;

namespace RecDown;

/// <summary>素材库详情页的封面：缩略图，音频没有封面时放一个音符，顺便读出时长。</summary>
public sealed class MediaThumb : UserControl
{
    readonly Image image = new() { Stretch = Stretch.Uniform };
    readonly TextBlock glyph = new()
    {
        Text = "\uE8D6",
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = 40,
        Foreground = Brushes.White,
        Opacity = 0.6,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
    MediaPlayer? player;
    string? file;

    /// <summary>Raised on the UI thread with the length in seconds once the media has opened.</summary>
    public event Action<double>? DurationLoaded;

    public bool IsAudio { get; set; }

    public string? File
    {
        get => file;
        set
        {
            file = value;
            Load();
        }
    }

    public MediaThumb()
    {
        // 16:9 of the detail pane's 288 px content width; a blank poster keeps that size too.
        Height = 162;
        Content = new Grid { Background = Brushes.Black, Children = { image, glyph } };
    }

    void Load()
    {
        player?.Close();
        player = null;
        var path = file;
        image.Source = path == null ? null : Thumbnails.Get(path);
        glyph.Visibility = IsAudio && image.Source == null ? Visibility.Visible : Visibility.Collapsed;
        if (path == null || !System.IO.File.Exists(path)) return;

        // MediaPlayer only opens the file to read its length; it never plays. Its events come on
        // this thread, and a file that was replaced in the meantime raises nothing.
        var reader = new MediaPlayer { IsMuted = true };
        reader.MediaOpened += (_, _) =>
        {
            var length = reader.NaturalDuration;
            reader.Close();
            if (path == file && length.HasTimeSpan) DurationLoaded?.Invoke(length.TimeSpan.TotalSeconds);
        };
        reader.MediaFailed += (_, _) => reader.Close();
        reader.Open(new Uri(path));
        player = reader;
    }
}

/*
 * Handles interaction on the library page: card selection and drag-out, context menus, hiding or
 * recycling entries, the detail pane, transcript cue search, an inline WebView2 preview, and file
 * system watching. `Select` and `Remove` change `selectedId` and `results`, then call
 * `ShowDetail`. `ShowDetail` rebuilds the pane only when the shown Id changes and reloads cues
 * only when `Query` differs from the one last used. `Play` creates the WebView2 environment once,
 * maps the entry's folder to a virtual host and loads a small video page; `StopPlayer` leaves a
 * blank page behind. `Watch` swaps a watcher on the download folder and creates one on
 * library.json once; their events restart `reloadTimer` on the UI thread.
 */
using Microsoft.Web.WebView2.Core;
using RecDown.API;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows;

namespace RecDown;

public partial class LibraryView : UserControl
{
    private void CardMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (EntryOf(sender) is not { } entry) return;
        // Recorded on every press so `CardMouseMove` can measure drag distance from it.
        dragStart = e.GetPosition(this);
        // The first click of a double-click has already selected the entry.
        if (e.ClickCount == 2) Shell.Open(entry.Path);
        else Select(entry);
    }

    private void CardMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || EntryOf(sender) is not { } entry) return;
        var d = e.GetPosition(this) - dragStart;
        // A drag starts only after moving at least the system drag distance on either axis.
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Files missing on disk are not offered for dragging.
        if (!File.Exists(entry.Path)) return;
        var data = new DataObject(DataFormats.FileDrop, new[] { entry.Path });
        // Offers the file as a copy-only file drop; `DoDragDrop` returns when the drag ends.
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy);
    }

    private void Select(LibraryEntryVM entry)
    {
        selectedId = entry.Id;
        foreach (var x in results) x.IsSelected = x.Id == selectedId;
        // Selecting opens the detail pane; `DetailToggled` then widens its column.
        DetailToggle.IsChecked = true;
        ShowDetail();
    }

    private void CardMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is FrameworkElement { ContextMenu: { } menu } card && EntryOf(card) is { } entry)
            FillMenu(menu, entry);
    }

    private void FillMenu(ContextMenu menu, LibraryEntryVM entry)
    {
        // Rebuilt on every opening so the click handlers capture the entry now targeted.
        menu.Items.Clear();
        Item("打开", () => Shell.Open(entry.Path));
        Item("在资源管理器中显示", () => Shell.Reveal(entry.Path));
        menu.Items.Add(new Separator());
        string? link = entry.Link;
        if (link != null)
        {
            Item("拷贝链接", () => Shell.Copy(link));
            // Copying is offered for any link, but opening only for an absolute URI.
            if (Uri.TryCreate(link, UriKind.Absolute, out _))
                Item("打开原网页", () => Shell.OpenUrl(link));
        }
        Item("拷贝文件路径", () => Shell.Copy(entry.Path));
        menu.Items.Add(new Separator());
        Item("从素材库移除（保留文件）", () => Hide(entry));
        Item("移到回收站", () => Recycle(entry));

        void Item(string title, Action action)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    private async void Hide(LibraryEntryVM entry)
    {
        // The entry leaves the view only if the engine accepted the hide; on error a dialog shows
        // and nothing changes.
        try { await EngineClient.Shared.Call("libraryHide", new { id = entry.Id }); }
        catch (Exception e) { Dialogs.Error(Window.GetWindow(this)!, "移除失败", e.Message); return; }
        Remove(entry);
    }

    private async void Recycle(LibraryEntryVM entry)
    {
        // When this entry is the one selected, its preview is stopped before the file is moved.
        if (selectedId == entry.Id) StopPlayer();
        try
        {
            // The media file and its transcripts are recycled on a worker thread; if that throws,
            // "libraryForget" is never sent.
            await Task.Run(() => Shell.Recycle([entry.Path, ..entry.Transcripts]));
            await EngineClient.Shared.Call("libraryForget", new { id = entry.Id });
        }
        catch (Exception e)
        {
            Dialogs.Error(Window.GetWindow(this)!, "没能移到回收站", e.Message);
            return;
        }
        // Runs only after both the recycle and the engine call succeed.
        Thumbnails.Forget(entry.Path);
        Remove(entry);
    }

    /// <summary>
    /// Updates the view locally instead of searching again, repeating the tail of `Search`.
    /// </summary>
    private void Remove(LibraryEntryVM entry)
    {
        results.Remove(entry);
        TotalCount = Math.Max(0, TotalCount - 1);
        if (selectedId == entry.Id) selectedId = null;
        Layout();
        Subtitle.Text = Query.Length == 0 ? $"{TotalCount} 项" : $"找到 {results.Count} 项";
        main?.UpdateCounts();
        ShowDetail();
    }

    private void OpenFolder(object sender, RoutedEventArgs e) =>
        Shell.OpenFolder(Json.Str(App.Prefs, "downloadFolder"));

    private void DetailToggled(object sender, RoutedEventArgs e)
    {
        // The pane is 320 wide when on and collapsed to 0 when off; hiding it also stops playback.
        DetailColumn.Width = DetailToggle.IsChecked == true ? new GridLength(320) : new GridLength(0);
        if (DetailToggle.IsChecked != true) StopPlayer();
        // Deferred to `Loaded` priority, which runs after layout, so `Cards.ActualWidth` already
        // reflects the new column width.
        Dispatcher.BeginInvoke(Layout, DispatcherPriority.Loaded);
    }

    // MARK: - 详情

    private LibraryEntryVM? Selected => results.FirstOrDefault(x => x.Id == selectedId);

    private async void ShowDetail()
    {
        var entry = Selected;
        DetailEmpty.Visibility = entry == null ? Visibility.Visible : Visibility.Collapsed;
        Detail.Visibility = entry == null ? Visibility.Collapsed : Visibility.Visible;
        // With no selection the pane shows its empty state and forgets what it showed, so
        // selecting the same entry again rebuilds it.
        if (entry == null) { StopPlayer(); shownId = null; return; }

        // The pane is rebuilt only for a different entry; resetting `shownQuery` makes the cues
        // load for it below.
        if (shownId != entry.Id)
        {
            StopPlayer();
            shownId = entry.Id;
            DetailThumb.IsAudio = entry.IsAudio;
            DetailThumb.File = entry.Path;
            DetailThumb.DurationLoaded -= OnDuration;
            // Unsubscribing first keeps one handler no matter how many entries are shown.
            DetailThumb.DurationLoaded += OnDuration;
            DetailTitle.Text = entry.Title;
            DetailLink.Content = entry.Link ?? "";
            DetailLink.Visibility = entry.Link == null ? Visibility.Collapsed : Visibility.Visible;
            DetailLink.ToolTip = entry.Link;
            TranscriptList.ItemsSource = entry.TranscriptFiles.ToList();
            NoTranscript.Visibility = entry.HasTranscripts ? Visibility.Collapsed : Visibility.Visible;
            FillInfo(entry);
            // The previous item's cues go at once, so none of them seeks this file while the
            // new ones load.
            CueList.ItemsSource = null;
            CueSummary.Visibility = Visibility.Collapsed;
            shownQuery = null;
        }
        // The same entry shown under a new search text only reloads its cues.
        if (shownQuery != Query)
        {
            shownQuery = Query;
            await LoadCues(entry);
        }
    }

    /// <summary>
    /// Applied to the entry selected now, and stored on its view model so `Search` carries it
    /// forward.
    /// </summary>
    private void OnDuration(double seconds)
    {
        if (Selected is { } entry)
        {
            entry.Duration = seconds;
            FillInfo(entry);
        }
    }

    /// <summary>
    /// Rebuilds the two-column key/value grid from scratch on every call.
    /// </summary>
    private void FillInfo(LibraryEntryVM entry)
    {
        InfoGrid.Children.Clear();
        InfoGrid.RowDefinitions.Clear();
        var rowsData = new List<(string Key, string Value)>
        {
            ("来源", entry.Site ?? "本地文件"),
            ("格式", entry.Ext),
        };
        // The duration row appears only once a duration is known.
        if (entry.Duration is { } seconds) rowsData.Add(("时长", Format.Timestamp(seconds)));
        rowsData.Add(("大小", Format.Size(entry.Bytes)));
        rowsData.Add(("下载于", Format.FullDateTime(entry.AddedAt)));
        rowsData.Add(("位置", Format.HomeTilde(entry.Folder)));

        for (int i = 0; i < rowsData.Count; i++)
        {
            InfoGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = new TextBlock { Text = rowsData[i].Key, FontSize = 12,
                Margin = new Thickness(0, 0, 12, 6) };
            key.SetResourceReference(TextBlock.ForegroundProperty, "OnSurfaceVariantBrush");
            // A read-only, borderless `TextBox` lets values be selected and copied; it reuses
            // `DetailTitle`'s template.
            var value = new TextBox
            {
                Text = rowsData[i].Value, FontSize = 12, IsReadOnly = true,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                TextWrapping = TextWrapping.NoWrap, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 6), MaxHeight = 34,
                Template = DetailTitle.Template,
            };
            value.SetResourceReference(Control.ForegroundProperty, "OnSurfaceBrush");
            Grid.SetRow(key, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            InfoGrid.Children.Add(key);
            InfoGrid.Children.Add(value);
        }
    }

    private async Task LoadCues(LibraryEntryVM entry)
    {
        string query = Query;
        // Without a query or transcripts there is nothing to search, so any old cues are cleared.
        if (query.Length == 0 || !entry.HasTranscripts)
        {
            CueList.ItemsSource = null;
            CueSummary.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            var c = await EngineClient.Shared.Call("libraryCues", new { id = entry.Id, search = query });
            // Dropped if the query or the shown entry changed while waiting.
            if (query != Query || shownId != entry.Id) return;
            // A reply that is not an array counts as empty, and null items are skipped.
            var found = ((c as JsonArray) ?? new JsonArray()).Where(j => j != null)
                .Select(j => new CueVM { Start = Json.NumOrNull(j, "start"), Text = Json.Str(j, "text") })
                .ToList();
            CueList.ItemsSource = found;
            CueSummary.Text = found.Count == 0
                ? $"台词里没有「{query}」"
                : $"「{query}」出现 {found.Count} 次，点一下跳过去";
            CueSummary.Visibility = Visibility.Visible;
        }
        catch (Exception e)
        {
            Log.Write("读台词失败：" + e.Message);
            // A failed load counts as not loaded, so the next ShowDetail tries again.
            if (query == Query && shownId == entry.Id) shownQuery = null;
        }
    }

    private void OpenDetailLink(object sender, RoutedEventArgs e)
    {
        if (Selected?.Link is { } link) Shell.OpenUrl(link);
    }

    private void DetailOpen(object sender, RoutedEventArgs e)
    {
        if (Selected is { } entry) Shell.Open(entry.Path);
    }

    private void DetailReveal(object sender, RoutedEventArgs e)
    {
        if (Selected is { } entry) Shell.Reveal(entry.Path);
    }

    private void DetailMore(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } entry || MoreButton.ContextMenu is not { } menu) return;
        FillMenu(menu, entry);
        menu.PlacementTarget = MoreButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void OpenTranscript(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TranscriptFile file) Shell.Open(file.Path);
    }

    private void CueClick(object sender, RoutedEventArgs e)
    {
        // Cues without a start time do nothing when clicked.
        if ((sender as FrameworkElement)?.DataContext is CueVM { Start: { } start }) Play(start);
    }

    private void PlayClick(object sender, MouseButtonEventArgs e) => Play();

    private async void Play(double? seconds = null)
    {
        if (Selected is not { } entry || !File.Exists(entry.Path)) return;
        try
        {
            // Created once, with its data folder under `App.DataDirectory` and autoplay allowed
            // without a user gesture.
            if (!playerReady)
            {
                var options = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required");
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(App.DataDirectory, "WebView2"), options);
                await Player.EnsureCoreWebView2Async(env);
                Player.CoreWebView2.Settings.AreDevToolsEnabled = false;
                Player.CoreWebView2.Settings.IsStatusBarEnabled = false;
                Player.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                playerReady = true;
            }
            string folder = Path.GetDirectoryName(entry.Path)!;
            double start;
            // Starts 0.3 s before the cue, clamped at zero: a cue at 12.0 plays from 11.7, and one
            // at 0.1 from 0.
            if (seconds is double preset) start = Math.Max(0, preset - 0.3);
            else start = 0;
            // The virtual host is remapped only when the entry lives in a different folder from
            // the last one played.
            if (playerFolder != folder)
            {
                if (playerFolder != null) Player.CoreWebView2.ClearVirtualHostNameToFolderMapping("media.recdown");
                Player.CoreWebView2.SetVirtualHostNameToFolderMapping("media.recdown", folder,
                    CoreWebView2HostResourceAccessKind.Allow);
                playerFolder = folder;
            }
            // The file name is escaped so spaces and other reserved characters survive in the URL.
            string name = Uri.EscapeDataString(Path.GetFileName(entry.Path));
            string url = $"https://media.recdown/{name}";
            // Height follows the preview width: at 320 wide, video gets 180 and audio about 106.7.
            double ratio = entry.IsAudio ? 3.0 : 16.0 / 9.0;
            PlayerBorder.Height = PreviewHost.ActualWidth / ratio;

            // 同一个文件在播放时单击时间戳只拨时间，不重新装页面、丢掉播放状态。
            if (PlayerBorder.Visibility == Visibility.Visible && (Player.Tag as string) == url)
            {
                // Invariant culture keeps a '.' decimal point in the script whatever the system
                // locale.
                await Player.CoreWebView2.ExecuteScriptAsync(
                    $"(function(){{var v=document.getElementById('v');v.currentTime={start.ToString(CultureInfo.InvariantCulture)};v.play();}})()");
                return;
            }
            // `Tag` records the loaded URL, which the seek-only path above checks.
            Player.Tag = url;
            // The start time is applied once metadata has loaded, and a rejected `play()` is
            // ignored.
            string html = $@"<!doctype html><html><head><meta charset=""utf-8""><style>
html,body{{margin:0;height:100%;background:#000;overflow:hidden}}
video{{width:100%;height:100%;object-fit:contain;outline:none}}
</style></head><body>
<video id=""v"" src=""{url}"" controls autoplay></video>
<script>
var v=document.getElementById('v');
v.addEventListener('loadedmetadata',function(){{ if({start.ToString(CultureInfo.InvariantCulture)}>0) v.currentTime={start.ToString(CultureInfo.InvariantCulture)}; v.play().catch(function(){{}}); }});
</script></body></html>";
            Player.NavigateToString(html);
            PreviewPoster.Visibility = Visibility.Collapsed;
            PlayerBorder.Visibility = Visibility.Visible;
        }
        catch (Exception e)
        {
            Log.Write("预览失败：" + e.Message);
            // If the preview fails, the file opens in its default external app instead.
            Shell.Open(entry.Path);
        }
    }

    /// <summary>换一个文件时先停掉。
    /// 留一个空白页而不是 Close()，下次还能接着播而不用重新建环境。</summary>
    private void StopPlayer()
    {
        // Does nothing when no preview is showing.
        if (PlayerBorder.Visibility != Visibility.Visible) return;
        PlayerBorder.Visibility = Visibility.Collapsed;
        PreviewPoster.Visibility = Visibility.Visible;
        Player.Tag = null;
        // `CoreWebView2` is null until `Play` has created it, and navigation errors are ignored.
        try { Player.CoreWebView2?.Navigate("about:blank"); } catch { }
    }

    // MARK: - 跟着下载目录和素材库变化

    private void Watch(string? folder)
    {
        // An empty folder or the one already watched leaves the watchers as they are.
        if (string.IsNullOrEmpty(folder) || folder == watchedFolder) return;
        watchedFolder = folder;
        folderWatcher?.Dispose();
        try
        {
            // The folder is created first, since `FileSystemWatcher` throws on a directory that
            // does not exist.
            Directory.CreateDirectory(folder);
            // Only top-level creates, deletes and renames are watched, not content changes.
            folderWatcher = new FileSystemWatcher(folder) { IncludeSubdirectories = false, EnableRaisingEvents = true };
            folderWatcher.Created += OnFsEvent;
            folderWatcher.Deleted += OnFsEvent;
            folderWatcher.Renamed += OnFsEvent;
        }
        catch (Exception e) { Log.Write("监听下载目录失败：" + e.Message); }

        // The index watcher does not depend on the download folder, so it is set up once.
        if (indexWatcher == null)
        {
            try
            {
                Directory.CreateDirectory(App.DataDirectory);
                indexWatcher = new FileSystemWatcher(App.DataDirectory, "library.json")
                {
                    EnableRaisingEvents = true,
                };
                indexWatcher.Changed += OnFsEvent;
                indexWatcher.Created += OnFsEvent;
                indexWatcher.Renamed += OnFsEvent;
            }
            catch (Exception e) { Log.Write("监听素材库索引失败：" + e.Message); }
        }
    }

    /// <summary>
    /// Watcher events arrive on thread-pool threads, so the timer is restarted on the dispatcher;
    /// each restart pushes the reload 600 ms past the latest event.
    /// </summary>
    private void OnFsEvent(object sender, FileSystemEventArgs e) =>
        Dispatcher.BeginInvoke(() => { reloadTimer.Stop(); reloadTimer.Start(); });
}

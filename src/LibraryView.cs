/*
 * Keeps the library page's entry list in step with searches sent through `EngineClient` and lays
 * the results out as rows of cards. `Search` bumps a generation counter, optionally waits, and
 * calls "library". It drops the reply if a newer search has started meanwhile. Otherwise it
 * rebuilds the entry view models, carrying over durations, reconciles the selection, then calls
 * `Layout` and `ShowDetail`. `Layout` derives a column count from the grid width and regroups the
 * results into `LibraryRow` items bound to `Cards`. `MarkDirty`, also fired by `reloadTimer`,
 * reruns the search when the page is visible and otherwise only refreshes the total count.
 */
using RecDown.API;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RecDown;

/// <summary>素材库里的文件。</summary>
public partial class LibraryView
{
    /// <summary>
    /// Read from the reply's "total" field by `Search` and `RefreshCount`; `Remove` lowers it by
    /// one locally and never below zero.
    /// </summary>
    public int TotalCount { get; private set; }

    public double CardWidth
    {
        get => (double)GetValue(CardWidthProperty);
        set => SetValue(CardWidthProperty, value);
    }

    public string Query
    {
        get => (string)GetValue(QueryProperty);
        set => SetValue(QueryProperty, value);
    }

    /// <summary>
    /// `Layout` overwrites this with the floored per-card width each time it runs.
    /// </summary>
    public static readonly DependencyProperty CardWidthProperty =
        DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(LibraryView),
            new PropertyMetadata(200d));

    /// <summary>
    /// Mirrors `SearchBox.Text`; `Search` reads it once, before its engine call.
    /// </summary>
    public static readonly DependencyProperty QueryProperty =
        DependencyProperty.Register(nameof(Query), typeof(string), typeof(LibraryView),
            new PropertyMetadata(""));

    private MainWindow? main;
    private List<LibraryEntryVM> results = new();
    private readonly ObservableCollection<LibraryRow> rows = new();
    /// <summary>
    /// One of "all", "video" or "audio", sent with every "library" request.
    /// </summary>
    private string kind = "all";
    /// <summary>
    /// Column count the current rows were built with; `Layout` compares against it to decide
    /// whether to regroup.
    /// </summary>
    private int columns = 3;
    /// <summary>
    /// Survives searches; `Search` only changes it when the selected entry is no longer in the
    /// results.
    /// </summary>
    private string? selectedId;
    /// <summary>
    /// Each `Search` call takes the next value and gives up if another call has taken a newer one
    /// by the time its wait or request finishes.
    /// </summary>
    private int searchGeneration;
    /// <summary>
    /// Debounces file system events: `OnFsEvent` restarts it, so it fires once, 600 ms after the
    /// last event of a burst.
    /// </summary>
    private readonly DispatcherTimer reloadTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private FileSystemWatcher? folderWatcher, indexWatcher;
    private Point dragStart;
    private string? shownId, shownQuery;
    private bool playerReady;
    private string? playerFolder, watchedFolder;

    public LibraryView()
    {
        InitializeComponent();
        Cards.ItemsSource = rows;
        // Stopping first makes each tick a one-shot.
        reloadTimer.Tick += (_, _) => { reloadTimer.Stop(); MarkDirty(); };
    }

    public void Attach(MainWindow window) => main = window;

    /// <summary>切到这一页时来一次，带上下载目录的监听。</summary>
    public void Shown()
    {
        _ = Search(0);
        SearchBox.Focus();
    }

    /// <summary>有新文件进来时叫一次。页面不显示就只更新计数，等切过来再读。</summary>
    public void MarkDirty()
    {
        // A hidden page only fetches the total, so the list is searched again when `Shown` runs.
        if (IsVisible) _ = Search(0); else _ = RefreshCount();
    }

    public async Task RefreshCount()
    {
        try
        {
            var r = await EngineClient.Shared.Call("library", new { search = "", kind = "all" });
            TotalCount = (int)Json.Num(r, "total");
            main?.UpdateCounts();
            // The watcher follows the folder in the reply even while the page is hidden.
            Watch(Json.Str(r, "folder"));
        }
        catch { }
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        Query = SearchBox.Text;
        SearchPlaceholder.Visibility = Query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearSearch.Visibility = Query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Typing waits 200 ms, and clearing searches at once. Typing "abc" quickly starts
        // generations 1, 2 and 3; the first two wake, see a newer generation and return, so one
        // request is sent.
        _ = Search(Query.Length == 0 ? 0 : 200);
    }

    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) SearchBox.Text = "";
    }

    private void ClearSearchClick(object sender, RoutedEventArgs e) => SearchBox.Text = "";

    private void KindChanged(object sender, RoutedEventArgs e)
    {
        kind = sender == KindVideo ? "video" : sender == KindAudio ? "audio" : "all";
        // Checked events that arrive before the control is loaded do not start a search.
        if (IsLoaded) _ = Search(0);
    }

    private async Task Search(int delay)
    {
        int generation = ++searchGeneration;
        if (delay > 0) await Task.Delay(delay);
        if (generation != searchGeneration) return;

        string search = Query;
        JsonNode? r;
        try { r = await EngineClient.Shared.Call("library", new { search, kind }, 120); }
        catch (Exception e) { Log.Write("素材库读取失败：" + e.Message); return; }
        // A second check after the request, since a newer search may have started while it was in
        // flight.
        if (generation != searchGeneration) return;

        TotalCount = (int)Json.Num(r, "total");
        Watch(Json.Str(r, "folder"));

        var old = results.ToDictionary(x => x.Id);
        results = Json.Arr(r, "entries").Select(n =>
        {
            var vm = new LibraryEntryVM(n);
            // Durations set by `OnDuration` live only on the old view model, so they are copied
            // onto the new instance with the same Id.
            if (old.TryGetValue(vm.Id, out var keep)) vm.Duration = keep.Duration;
            return vm;
        }).ToList();

        // If the selected entry dropped out, an active search selects the first hit (or nothing
        // when there are none), while an empty search clears the selection.
        if (selectedId != null && results.All(x => x.Id != selectedId))
            selectedId = search.Length > 0 ? results.FirstOrDefault()?.Id : null;
        foreach (var x in results) x.IsSelected = x.Id == selectedId;

        Layout();
        Subtitle.Text = search.Length == 0 ? $"{TotalCount} 项" : $"找到 {results.Count} 项";
        EmptyLibrary.Visibility = TotalCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        // "No results" appears only when the library has entries but the search matched none.
        NoResults.Visibility = TotalCount > 0 && search.Length > 0 && results.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        NoResultsTitle.Text = $"没有找到「{search}」";
        main?.UpdateCounts();
        ShowDetail();
    }

    private void GridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) Layout();
    }

    private void Layout()
    {
        // Usable width after padding and the scrollbar, never below 200.
        double width = Math.Max(200, Cards.ActualWidth - 24 - 8 - SystemParameters.VerticalScrollBarWidth);
        // For example, width 1000 gives (1016 / 206) = 4 columns and a card of min(260, 1016 / 4 −
        // 16) = 238.
        int cols = Math.Max(1, (int)((width + 16) / 206));
        double card = Math.Min(260, (width + 16) / cols - 16);
        CardWidth = Math.Floor(card);

        // Regrouping replaces every `LibraryRow` in the bound collection. `SameOrder` compares
        // instances, so any `Search` (which creates new view models) forces a rebuild, while a
        // plain resize with unchanged columns does not.
        if (cols == columns && rows.Sum(r => r.Items.Count) == results.Count && SameOrder()) return;
        columns = cols;
        rows.Clear();
        // Chunks results into rows of `cols`; the last row may be shorter.
        for (int i = 0; i < results.Count; i += cols)
            rows.Add(new LibraryRow { Items = results.Skip(i).Take(cols).ToList() });
    }

    private bool SameOrder()
    {
        // Identity comparison, not by Id.
        var flat = rows.SelectMany(r => r.Items).ToList();
        if (flat.Count != results.Count) return false;
        for (int i = 0; i < flat.Count; i++) if (!ReferenceEquals(flat[i], results[i])) return false;
        return true;
    }

    private static LibraryEntryVM? EntryOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as LibraryEntryVM;
}

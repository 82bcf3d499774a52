using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;

namespace RecDown;

/// <summary>主窗口：左边是分类和素材库，右边是下载列表或素材库。</summary>
public partial class MainWindow : Window
{
    public static MainWindow? Current { get; private set; }

    public DownloadList List { get; } = new();

    /// <summary>Queued or running tasks.</summary>
    public int ActiveCount => List.All.Count(i => i.IsQueued || i.IsActive);
    public int PausedCount => List.All.Count(i => i.Status == "paused");

    public MainWindow()
    {
        InitializeComponent();
        Current = this;
        Downloads.Attach(this);
        Library.Attach(this);
        EngineClient.Shared.Event += OnEngineEvent;
        EngineClient.Shared.Failed += message =>
        {
            EngineError.Text = message;
            EngineError.Visibility = Visibility.Visible;
        };
        Activated += (_, _) => Downloads.CheckClipboard();
        UpdateCounts();
    }

    public void UpdateCounts()
    {
        AllCountText.Text = CountOf(DownloadFilter.All);
        ActiveCountText.Text = CountOf(DownloadFilter.Active);
        FinishedCountText.Text = CountOf(DownloadFilter.Finished);
        FailedCountText.Text = CountOf(DownloadFilter.Failed);
        LibraryCountText.Text = Library.TotalCount.ToString();
    }

    string CountOf(DownloadFilter filter) => List.All.Count(DownloadsView.Matches(filter)).ToString();

    public void OpenSettingsTab(int tab) => SettingsWindow.Open(this, tab);

    void OpenSettings(object sender, RoutedEventArgs e) => SettingsWindow.Open(this);

    void OnEngineEvent(string name, JsonObject message)
    {
        switch (name)
        {
            case "downloads":
                if (message["items"] is JsonArray items) List.Apply(items);
                Downloads.Refresh();
                UpdateCounts();
                break;
            case "logins":
                SettingsWindow.Current?.RefreshLogins();
                break;
        }
    }

    void NavChanged(object sender, RoutedEventArgs e)
    {
        // NavAll is checked in XAML, which raises this inside InitializeComponent before the pages
        // exist.
        if (Downloads == null || Library == null) return;
        var library = sender == NavLibrary;
        Library.Visibility = library ? Visibility.Visible : Visibility.Collapsed;
        Downloads.Visibility = library ? Visibility.Collapsed : Visibility.Visible;
        if (library)
        {
            Library.Shown();
            return;
        }
        Downloads.SetFilter(sender == NavActive ? DownloadFilter.Active
            : sender == NavFinished ? DownloadFilter.Finished
            : sender == NavFailed ? DownloadFilter.Failed
            : DownloadFilter.All);
    }
}

/*
 * Shows the download tasks from the main window's list, filtered by the selected chip, and turns
 * user actions into engine messages. Text from the input bar or the clipboard card goes to the
 * engine's "add" call, and the engine's "clipboard" call decides which copied text holds links.
 * Row buttons and menu items find their row's DownloadItemVM and send a message keyed by its Id.
 * Attach must run before Refresh does anything, because Refresh reads the window's list and
 * counts.
 */
namespace RecDown
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text.Json.Nodes;
    using System.Web;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>The downloads list (下载列表): filter chips, input bar, clipboard card, folder row.</summary>
    public partial class DownloadsView : UserControl
    {
        /// <summary>Keeps identity per task — never recreate the rows of a visible list, or in-flight clicks die.</summary>
        private readonly ObservableCollection<DownloadItemVM> visible = new();

        /// <summary>
        /// Stays null until Attach runs; Refresh returns early while it is null, and
        /// OpenCookieSettings uses a null-conditional call for the same reason.
        /// </summary>
        private MainWindow main = null!;
        /// <summary>
        /// Holds the enum's default value until SetFilter assigns one.
        /// </summary>
        private DownloadFilter filter;
        /// <summary>
        /// Links the engine last reported for the current clipboard text; HideClipboard empties it,
        /// and DownloadClipboard and DismissClipboard read it.
        /// </summary>
        private List<string> clipboardLinks = new();
        /// <summary>
        /// The last value from Native.GetClipboardSequenceNumber; CheckClipboard stores it before
        /// reading the clipboard, so the same clipboard contents are sent to the engine only once,
        /// even if reading them failed.
        /// </summary>
        private uint lastClipboardSequence;

        private readonly DispatcherTimer countdown = new() { Interval = TimeSpan.FromMilliseconds(500) };

        public DownloadsView()
        {
            InitializeComponent();
            // Bound once here; DownloadList.Sync edits this same collection in place.
            Rows.ItemsSource = this.visible;
            this.countdown.Tick += (_, _) =>
            {
                // Only rows in the current filter get ticked, every half second.
                foreach (var row in this.visible) row.Tick();
            };
            this.countdown.Start();
            Loaded += (_, _) => Input.Focus();
        }

        public void Attach(MainWindow window) => this.main = window;

        // ------------------------------------------------------------------ filtering

        public static Func<DownloadItemVM, bool> Matches(DownloadFilter f) => f switch
        {
            DownloadFilter.Active => i => i.IsActive || i.IsQueued || i.Status == "paused",
            DownloadFilter.Finished => i => i.Status == "finished",
            DownloadFilter.Failed => i => i.IsDone && i.Status != "finished",
            _ => _ => true,
        };

        /// <summary>
        /// Rebuilds the visible rows right away so the chip change shows at once.
        /// </summary>
        public void SetFilter(DownloadFilter f)
        {
            this.filter = f;
            Refresh();
        }

        public void Refresh()
        {
            if (this.main == null) return;
            // Sync reconciles the bound collection with the freshly filtered list instead of
            // replacing it, so rows that stay keep their identity.
            DownloadList.Sync(this.visible,
                this.main.List.All.Where(Matches(this.filter)).ToList());
            var empty = this.visible.Count == 0;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            EmptyGlyph.Text = this.filter switch
            {
                DownloadFilter.Finished => "\uE73E",
                DownloadFilter.Failed => "\uE7BA",
                _ => "\uE896",
            };
            EmptyTitle.Text = this.filter == DownloadFilter.All ? "粘贴链接开始下载" : "这里还没有任务";

            // At most one of the two buttons shows: Resume all appears only when nothing is active
            // and at least one task is paused.
            PauseAllButton.Visibility = this.main.ActiveCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            ResumeAllButton.Visibility = (this.main.ActiveCount == 0 && this.main.PausedCount > 0)
                ? Visibility.Visible : Visibility.Collapsed;
            // Checks the whole list, not just the visible rows, so Clear stays enabled under any
            // filter.
            ClearButton.IsEnabled = this.main.List.All.Any(i => i.IsDone);
        }

        // ------------------------------------------------------------------ input bar

        private void InputChanged(object sender, TextChangedEventArgs e)
        {
            // Any character hides the placeholder, even whitespace, while the button below needs a
            // non-whitespace character.
            Placeholder.Visibility = Input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            DownloadButton.IsEnabled = !string.IsNullOrWhiteSpace(Input.Text);
        }

        /// <summary>Return submits; Shift+Return keeps the newline for several links.</summary>
        private void InputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // With Shift held the key is left unhandled so the text box receives it.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
            // Marked handled even when the text is blank, so a bare Return does nothing.
            e.Handled = true;
            if (!string.IsNullOrWhiteSpace(Input.Text)) Submit(Input.Text);
        }

        /// <summary>
        /// No blank check here, because the button is disabled while the text is blank.
        /// </summary>
        private void SubmitClick(object sender, RoutedEventArgs e) => Submit(Input.Text);

        /// <summary>
        /// Declared async void, so every failure from the engine call is caught below rather than
        /// thrown to the caller.
        /// </summary>
        public async void Submit(string text)
        {
            try
            {
                var r = await EngineClient.Shared.Call("add", new { text });
                var added = (int)Json.Num(r, "added");
                // The input is cleared when tasks were added, and also when the engine recognized
                // the text but added none. Only the unrecognized case shows the notice.
                if (added > 0 || Json.Bool(r, "recognized"))
                {
                    Input.Text = "";
                    Notice.Visibility = Visibility.Collapsed;
                    // Scrolls only when new tasks arrived, not when the text was merely
                    // recognized.
                    if (added > 0) Scroller.ScrollToTop();
                }
                else
                {
                    Notice.Text = "没有识别到链接，请粘贴完整的视频链接";
                    Notice.Visibility = Visibility.Visible;
                }
                // Any completed submission, typed or from the card, hides a showing clipboard
                // card.
                if (this.clipboardLinks.Count > 0) HideClipboard();
            }
            catch (Exception e)
            {
                // The input text is kept so the user can retry.
                Notice.Text = e.Message;
                Notice.Visibility = Visibility.Visible;
            }
        }

        // ------------------------------------------------------------------ clipboard card

        /// <summary>A clipboard that can't be identified as a video link doesn't nag — caught on the engine
        /// side.</summary>
        public async void CheckClipboard()
        {
            // A missing watchClipboard preference counts as true.
            if (!Json.Bool(App.Prefs, "watchClipboard", true))
            {
                HideClipboard();
                return;
            }
            var sequence = Native.GetClipboardSequenceNumber();
            // An unchanged clipboard leaves the card exactly as it was.
            if (sequence == this.lastClipboardSequence) return;
            this.lastClipboardSequence = sequence;

            string text;
            try
            {
                // Clipboard access can throw while another process holds it; the early return
                // keeps the card as it was.
                text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            }
            catch
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(text)) { HideClipboard(); return; }

            try
            {
                var r = await EngineClient.Shared.Call("clipboard", new { text });
                this.clipboardLinks = Json.Arr(r, "links").Select(l => l.GetValue<string>()).ToList();
            }
            catch
            {
                // An engine failure is treated as finding no links, which hides the card.
                this.clipboardLinks = new List<string>();
            }
            if (this.clipboardLinks.Count == 0) { HideClipboard(); return; }

            ClipboardText.Inlines.Clear();
            // One link: a prompt plus the link in the variant brush. Several links: a prompt with
            // the count only. The tooltip lists every link, one per line.
            if (this.clipboardLinks.Count == 1)
            {
                ClipboardText.Inlines.Add(new Run("复制了视频链接，要下载吗？"));
                ClipboardText.Inlines.Add(new Run(this.clipboardLinks[0])
                {
                    Foreground = (Brush)FindResource("OnSurfaceVariantBrush"),
                });
            }
            else
            {
                ClipboardText.Inlines.Add(new Run($"复制了 {this.clipboardLinks.Count} 个视频链接，要下载吗？"));
            }
            ClipboardText.ToolTip = string.Join("\n", this.clipboardLinks);
            ClipboardCard.Visibility = Visibility.Visible;
        }

        public void HideClipboard()
        {
            this.clipboardLinks = new List<string>();
            ClipboardCard.Visibility = Visibility.Collapsed;
        }

        private void DownloadClipboard(object sender, RoutedEventArgs e)
        {
            // The text is joined before HideClipboard, because HideClipboard replaces
            // clipboardLinks with an empty list.
            var text = string.Join("\n", this.clipboardLinks);
            HideClipboard();
            Submit(text);
        }

        private void DismissClipboard(object sender, RoutedEventArgs e)
        {
            // Sends the links before HideClipboard clears them.
            EngineClient.Shared.Send("dismissClipboard", new { links = this.clipboardLinks });
            HideClipboard();
        }

        // ------------------------------------------------------------------ folder row

        private void PauseAll(object sender, RoutedEventArgs e) => EngineClient.Shared.Send("pauseAll");
        private void ResumeAll(object sender, RoutedEventArgs e) => EngineClient.Shared.Send("resumeAll");
        private void ClearFinished(object sender, RoutedEventArgs e) => EngineClient.Shared.Send("clearFinished");

        private void OpenFolder(object sender, RoutedEventArgs e)
            => Shell.OpenFolder(Json.Str(App.Prefs, "downloadFolder"));

        // ------------------------------------------------------------------ row actions

        private static DownloadItemVM? ItemOf(object sender)
            => (sender as FrameworkElement)?.DataContext as DownloadItemVM;

        private static void Act(string method, object sender)
        {
            // Does nothing when the sender's DataContext isn't a row item.
            if (ItemOf(sender) is { } item) EngineClient.Shared.Send(method, new { id = item.Id });
        }

        private void Pause(object sender, RoutedEventArgs e) => Act("pause", sender);
        private void Resume(object sender, RoutedEventArgs e) => Act("resume", sender);
        private void Cancel(object sender, RoutedEventArgs e) => Act("cancel", sender);
        private void Retry(object sender, RoutedEventArgs e) => Act("retry", sender);
        private void HoldChoice(object sender, RoutedEventArgs e) => Act("hold", sender);

        private void StartNow(object sender, RoutedEventArgs e)
        {
            // Sends choose only when the item has a DefaultHeight.
            if (ItemOf(sender) is { DefaultHeight: { } h } item)
                EngineClient.Shared.Send("choose", new { id = item.Id, height = h });
        }

        private void ChooseQuality(object sender, RoutedEventArgs e)
        {
            // A quality pill's DataContext is its QualityOption, so the row item is found by
            // climbing parents.
            if (sender is not FrameworkElement { DataContext: QualityOption o } el) return;
            if (FindRowItem(el) is { } item) EngineClient.Shared.Send("choose", new { id = item.Id, height = o.Height });
        }

        /// <summary>Climb to the row's item — the quality pills live inside the ItemsControl, whose
        /// DataContext is the VM, so <c>ItemOf</c> alone would miss them.</summary>
        private static DownloadItemVM? FindRowItem(DependencyObject element)
        {
            // Starts with the element itself and returns the first FrameworkElement whose
            // DataContext is a DownloadItemVM. It returns null at the tree root.
            for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
                if (current is FrameworkElement { DataContext: DownloadItemVM vm }) return vm;
            return null;
        }

        private void OpenFile(object sender, RoutedEventArgs e)
        {
            // Unlike a row double-click, this does not check FileExists first.
            if (ItemOf(sender) is { File: { } f }) Shell.Open(f);
        }

        private void Reveal(object sender, RoutedEventArgs e)
        {
            if (ItemOf(sender) is { File: { } f }) Shell.Reveal(f);
        }

        private void LoginForItem(object sender, RoutedEventArgs e)
        {
            // Tries the sender's own DataContext first, then climbs to the row for controls nested
            // deeper.
            var account = (ItemOf(sender) ?? FindRowItem((DependencyObject)sender))?.Account;
            if (account != null) SiteLoginWindow.Show(account);
        }

        private void OpenCookieSettings(object sender, RoutedEventArgs e) => this.main?.OpenSettingsTab(0);

        private void OpenPage(object sender, RoutedEventArgs e)
        {
            if (ItemOf(sender) is { } item) Shell.OpenUrl(item.Link);
        }

        private void RowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only double clicks count; single clicks pass through untouched.
            if (e.ClickCount != 2) return;
            if (ItemOf(sender) is { FileExists: true, File: { } f }) Shell.Open(f);
        }

        private void RowMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is rebuilt on every opening, so its entries follow the item's current
            // state.
            if (sender is not FrameworkElement { ContextMenu: { } menu } el) return;
            if (ItemOf(el) is not { } item) return;
            menu.Items.Clear();
            void AddItem(string title, Action action)
            {
                var mi = new MenuItem { Header = title };
                mi.Click += (_, _) => action();
                menu.Items.Add(mi);
            }
            // Open and Reveal appear only when the file exists and a path is set.
            if (item.FileExists && item.File is { } file)
            {
                AddItem("打开", () => Shell.Open(file));
                AddItem("在资源管理器中显示", () => Shell.Reveal(file));
                menu.Items.Add(new Separator());
            }
            AddItem("拷贝链接", () => Shell.Copy(item.Link));
            // Open page is offered only when the link parses as an absolute URI.
            if (Uri.TryCreate(item.Link, UriKind.Absolute, out _))
                AddItem("打开原网页", () => Shell.OpenUrl(item.Link));
            // Appears only when Failure holds a detail string. The copied text is the link,
            // failure kind and detail on three lines.
            if (Json.StrOrNull(item.Failure, "detail") is { } detail)
                AddItem("拷贝错误详情", () => Shell.Copy($"{item.Link}\n{item.FailureKind}\n{detail}"));
            menu.Items.Add(new Separator());
            // Remove always comes last, after a separator.
            AddItem("从列表中移除", () => EngineClient.Shared.Send("remove", new { id = item.Id }));
        }
    }
}

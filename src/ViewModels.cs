/*
 * Wraps JSON snapshots from the main program in bindable objects for the download list and the
 * media library. DownloadList.Apply reads an array of snapshots and keeps one DownloadItemVM per
 * id. For each one it calls Update, which swaps in the new Raw and raises change notifications. It
 * then recomputes queue positions, forgets ids missing from the snapshot and reorders the
 * observable collection in place with Sync. Apart from Id and QueueAhead, DownloadItemVM
 * properties are recomputed from Raw on every read, so a new snapshot plus one notification
 * refreshes everything. LibraryEntryVM reads its own Raw the same way and holds only selection and
 * duration as separate state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace RecDown;

/// <summary>
/// 把主程序送来的 JSON 快照包成可绑定对象。
/// </summary>
public sealed class DownloadItemVM(string id) : Observable
{
    public string Id { get; } = id;
    /// <summary>
    /// Starts as an empty object, so before the first Update every parsed property reads against
    /// nothing.
    /// </summary>
    public JsonObject Raw { get; private set; } = [];

    /// <summary>
    /// The snapshot is replaced whole, never merged, and RaiseAll then covers every derived
    /// property at once.
    /// </summary>
    public void Update(JsonObject raw)
    {
        Raw = raw;
        RaiseAll();
    }

    /// <summary>
    /// Choosing is the only stage whose shown text changes with the clock rather than with a new
    /// snapshot, so the periodic tick refreshes only the countdown.
    /// </summary>
    public void Tick()
    {
        if (Status == "choosing") Raise(nameof(CountdownText));
    }

    // ——— 解析出来的原始值 ———
    public string Link => Json.Str(Raw, "link");
    public string Site => Json.Str(Raw, "site");
    public string Status => Json.Str(Raw, "status");
    public string Title => Json.Str(Raw, "displayTitle", Link);
    public string? File => Json.StrOrNull(Raw, "file");
    public bool FileExists => Json.Bool(Raw, "fileExists");
    public double? Fraction => Json.NumOrNull(Raw, "fraction");
    public long Received => Json.Long(Raw, "receivedBytes");
    public long Total => Json.Long(Raw, "totalBytes");
    public double Speed => Json.Num(Raw, "bytesPerSecond");
    public int? ChosenHeight => Json.IntOrNull(Raw, "chosenHeight");
    public JsonNode? Info => Raw["info"];
    public JsonNode? Failure => Raw["failure"];
    public SiteAccountInfo? Account => SiteAccountInfo.From(Raw["account"]);
    public DateTime CreatedAt => Format.FromUnix(Json.Num(Raw, "createdAt"));
    public bool ChoiceHeld => Json.Bool(Raw, "choiceHeld");
    public double? ChoiceDeadline => Json.NumOrNull(Raw, "choiceDeadline");

    // ——— 阶段快捷判断;写成属性而不是 Status == "x",一个拼错的字符串就成了静默 bug ———
    public bool IsActive => Status is "resolving" or "choosing" or "downloading" or "merging";
    public bool IsDone => Status is "finished" or "cancelled" or "failed";
    public bool IsQueued => Status == "queued";

    /// <summary>
    /// Not part of the snapshot; DownloadList.Apply sets it. The setter raises nothing, so Apply
    /// calls Update afterwards to push the change to the UI.
    /// </summary>
    public int QueueAhead { get; set; }

    public string? Thumbnail =>
        // 文件还在就不用读缩略图文件了——再编码一遍只会多吃内存
        FileExists ? null : Json.StrOrNull(Info, "thumbnail");

    public double? Duration => Json.NumOrNull(Info, "duration");

    public string TileGlyph => Status switch
    {
        "merging" => "\uE8B2",
        "queued" => "\uE823",
        "resolving" or "choosing" => "\uE71B",
        "downloading" => "\uE896",
        "paused" => "\uE769",
        _ => "\uE714",
    };

    public string BadgeGlyph => Status switch
    {
        "finished" => "\uE73E",
        "failed" => "!",
        "cancelled" => "\uE711",
        _ => "",
    };

    public string BadgeKind => Status;
    public bool HasBadge => BadgeGlyph.Length > 0;

    /// <summary>
    /// Example: a finished item on site S with Total 0 and the file gone gives "S · &lt;date&gt; ·
    /// 文件已移动或删除". An option label is added only when autoOnly is false and ChosenHeight matches an
    /// entry in Options.
    /// </summary>
    public string MetaLine
    {
        get
        {
            var parts = new List<string> { Site };
            if (Json.Bool(Info, "autoOnly"))
            {
                if (Status != "finished") parts.Add("这个站点暂时只能自动选最优画质");
            }
            else if (ChosenHeight is { } h && Options.FirstOrDefault(o => o.Height == h) is { } opt)
            {
                parts.Add(opt.Label);
            }

            if (Status == "finished")
            {
                if (Total > 0) parts.Add(Format.Size(Total));
                parts.Add(Format.MonthDayTime(CreatedAt));
                if (!FileExists) parts.Add("文件已移动或删除");
            }
            else parts.Add(Format.ShortLink(Link));
            return string.Join(" · ", parts);
        }
    }

    // ——— 可见性 ———
    public bool ShowProgress => Status is "resolving" or "downloading" or "merging" or "paused";
    public double ProgressValue => Fraction ?? 0;
    /// <summary>
    /// Paused wins over everything at 0.5. Otherwise an unknown Fraction dims the bar to 0.4, and a
    /// known one shows it fully.
    /// </summary>
    public double ProgressOpacity => Status == "paused" ? 0.5 : Fraction is null ? 0.4 : 1;

    public bool ShowStatusText => Status is not ("choosing" or "finished" or "failed");
    public bool IsChoosing => Status == "choosing";
    public bool IsFailed => Status == "failed";

    /// <summary>
    /// QueueAhead 0 means the item is next in line, so it gets its own wording instead of "0
    /// ahead".
    /// </summary>
    public string StatusText => Status switch
    {
        "queued" => QueueAhead > 0 ? $"排队中 · 前面还有 {QueueAhead} 个" : "排队中 · 下一个就是它",
        "resolving" => Info is null ? "正在读取视频信息…" : "正在解析下载地址…",
        "downloading" => ProgressText,
        "merging" => "正在合并音视频…",
        "paused" => PausedText,
        "cancelled" => "已取消",
        _ => "",
    };

    /// <summary>
    /// Each piece is added only when its value is known. For example, Fraction 0.5, Received 5 MB,
    /// Total 10 MB and no speed yield percent · 5 MB / 10 MB. With nothing known it falls back to
    /// the starting text.
    /// </summary>
    private string ProgressText
    {
        get
        {
            var parts = new List<string>();
            if (Fraction is { } f) parts.Add(Format.Percent(f));
            if (Total > 0) parts.Add(Format.Size(Received) + " / " + Format.Size(Total));
            else if (Received > 0) parts.Add(Format.Size(Received));
            if (Speed > 0) parts.Add(Format.Speed(Speed));
            if (Json.NumOrNull(Raw, "remainingSeconds") is { } s) parts.Add("剩余 " + Format.Duration(s));
            return parts.Count > 0 ? string.Join(" · ", parts) : "开始下载…";
        }
    }

    private string PausedText
    {
        get
        {
            var t = "已暂停";
            // The total is shown only when something has already been received.
            if (Received > 0)
            {
                t += " · " + Format.Size(Received);
                if (Total > 0) t += " / " + Format.Size(Total);
            }
            return t;
        }
    }

    // ——— 画质选择 ———
    public IReadOnlyList<QualityOption> Options => [..Json.Arr(Info, "options").Select(o =>
    {
        // defaultHeight is re-read for each option. IsDefault compares the height truncated to
        // int, and Bytes stays null unless "bytes" is a JSON value. Options is rebuilt on every
        // read, including through MetaLine and DefaultLabel.
        var def = Json.IntOrNull(Info, "defaultHeight");
        return new QualityOption
        {
            Height = (int)Json.Num(o, "height"),
            Bytes = o?["bytes"] is JsonValue ? Json.Long(o, "bytes") : null,
            Label = Json.Str(o, "label"),
            Exact = Json.Bool(o, "exact"),
            IsDefault = (int)Json.Num(o, "height") == def,
        };
    })];

    public int? DefaultHeight => Json.IntOrNull(Info, "defaultHeight");
    public string? DefaultLabel => Options.FirstOrDefault(o => o.IsDefault)?.Label;

    public string CountdownText
    {
        get
        {
            // The countdown needs an active deadline, no hold and a default option to fall back
            // to. This is the same condition CanHold checks.
            if (!ChoiceHeld && ChoiceDeadline is { } d && DefaultLabel is { } def)
            {
                // The deadline is in Unix seconds and the current time is converted from
                // milliseconds. Ceiling rounds partial seconds up and Max clamps past deadlines to
                // 0. Example: deadline 100.0 and now 97.9 leave 2.1, shown as 3.
                var left = Math.Max(0, (int)Math.Ceiling(d - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0));
                return $"{left} 秒后自动用 {def}";
            }
            return "选一个画质开始下载";
        }
    }
    public bool CanHold => !ChoiceHeld && ChoiceDeadline is not null && DefaultLabel is not null;

    /// <summary>有默认画质时,用倒计时里那档开始;没有就只能等用户自己点一个。</summary>
    public bool CanStartNow => DefaultHeight.HasValue;

    // ——— 登录提示 ———
    public bool HasLocked => Json.Arr(Info, "locked").Any();
    public string LockedText
    {
        get
        {
            var locked = Json.Arr(Info, "locked").ToList();
            var names = string.Join("、", locked.Select(l => Json.Str(l, "name")));
            // The membership wording is used only when every locked entry has reason "membership".
            // Any other reason switches to the combined login-or-membership wording.
            var suffix = locked.All(l => Json.Str(l, "reason") == "membership")
                ? "需要大会员"
                : "需要登录或大会员";
            return names + " " + suffix;
        }
    }

    /// <summary>「需要登录的清晰度」下面是否给一个登录按钮——那几档单靠倒计时和「取消」太容易直接放过去了。</summary>
    public bool ShowLockedLogin =>
        Json.Arr(Info, "locked").Any(l => Json.Str(l, "reason") == "login")
        && Account is { LoggedIn: false };

    // ——— 失败信息 ———
    /// <summary>失败分类。</summary>
    public string FailureKind => Json.Str(Failure, "kind");
    /// <summary>
    /// Falls back to the raw message when there is no failure node or its kind is "unknown".
    /// </summary>
    public string FailureTitle => Failure is null || FailureKind == "unknown"
        ? Json.Str(Raw, "message")
        : Json.Str(Failure, "title");
    public string FailureHint => Json.Str(Failure, "hint");
    /// <summary>
    /// True whenever a failure node exists, even if its hint is empty.
    /// </summary>
    public bool HasFailureHint => Failure is not null;
    /// <summary>详情放在提示和报告按钮后面;没有分类的老数据就用原始错误信息。</summary>
    public string FailureDetail => Json.StrOrNull(Failure, "detail") ?? Json.Str(Raw, "message");
    public bool SuggestsCookies => Json.Bool(Failure, "suggestsCookies");

    public bool ShowLoginButton => SuggestsCookies && Account is not null;
    /// <summary>
    /// Returns an empty string when Account is null, which matches ShowLoginButton hiding the
    /// button in that case.
    /// </summary>
    public string LoginButtonText =>
        Account is { LoggedIn: false } ? $"在 RecDown 里登录 {Account.Name}"
        : Account is not null ? $"重新登录 {Account.Name}"
        : "";

    public bool ShowOpenPage => FailureKind == "removed";

    // ——— 操作按钮 ———
    public bool CanPause => Status is "queued" or "resolving" or "choosing" or "downloading" or "merging";
    public bool CanResume => Status == "paused";
    /// <summary>
    /// Covers every stage that can be paused, plus the paused stage itself.
    /// </summary>
    public bool CanCancel => CanPause || CanResume;
    public bool CanRetry => Status is "failed" or "cancelled";
    public bool CanReveal => Status == "finished" && FileExists;
    /// <summary>「文件已移走:再下一次」——点了就是重新下载,不用自己打一遍链接。</summary>
    public bool CanRedownload => Status == "finished" && !FileExists;
}

/// <summary>媒体库里的一个文件。</summary>
public sealed class LibraryEntryVM(JsonNode raw) : Observable
{
    /// <summary>
    /// Held outside Raw, so selection and duration are not read from the JSON node.
    /// </summary>
    private bool selected;
    private double? duration;

    public JsonNode Raw { get; } = raw;
    public string Id => Json.Str(Raw, "id");
    public string Path => Json.Str(Raw, "path");
    public string Title => Json.Str(Raw, "title");
    public string? Link => Json.StrOrNull(Raw, "link");
    public string? Site => Json.StrOrNull(Raw, "site");
    public string Kind => Json.Str(Raw, "kind");
    public bool IsAudio => Kind == "audio";
    public string Ext => Json.Str(Raw, "ext");
    public long Bytes => Json.Long(Raw, "bytes");
    public DateTime AddedAt => Format.FromUnix(Json.Num(Raw, "addedAt"));
    public string Folder => Json.Str(Raw, "folder");
    /// <summary>
    /// Each array element is read as a string. TranscriptFiles and HasTranscripts rebuild this
    /// array on each read.
    /// </summary>
    public string[] Transcripts => Json.Arr(Raw, "transcripts").Select(t => t!.GetValue<string>()).ToArray();
    public bool HasTranscripts => Transcripts.Length > 0;
    public IEnumerable<TranscriptFile> TranscriptFiles => Transcripts.Select(t => new TranscriptFile(t));

    public string Caption
    {
        get
        {
            var parts = new List<string>();
            if (Site is not null) parts.Add(Site);
            parts.Add(Ext);
            parts.Add(Format.Relative(AddedAt));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Reads the "match" node. A transcript match counts only when the field is "transcript" and a
    /// snippet is present.
    /// </summary>
    public bool IsTranscriptMatch =>
        Json.Str(Raw["match"], "field") == "transcript" && Json.StrOrNull(Raw["match"], "snippet") is not null;
    public string Snippet => Json.Str(Raw["match"], "snippet");
    public string? MatchTime =>
        Json.NumOrNull(Raw["match"], "time") is { } t ? Format.Timestamp(t) : null;

    public bool IsSelected
    {
        get => selected;
        set { selected = value; Raise(); }
    }

    public double? Duration
    {
        get => duration;
        // Duration is assigned from outside, and DurationText is derived from it, so both are
        // raised.
        set { duration = value; Raise(); Raise(nameof(DurationText)); }
    }
    public string? DurationText => Duration is { } d ? Format.Timestamp(d) : null;
}

/// <summary>媒体库一行:绑定到一个 ListBox 的 ItemsSource 就得到一排卡片。</summary>
public sealed class LibraryRow
{
    public List<LibraryEntryVM> Items { get; init; } = [];
}

/// <summary>记录媒体库里一份文字记录;路径来自主程序,不假设名字的含义。</summary>
public sealed record TranscriptFile(string Path)
{
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>文字记录的一句:有几点几分几秒才能跳进视频里听。</summary>
public sealed class CueVM
{
    public string Text { get; init; } = "";
    public double? Start { get; init; }
    public string Time => Start is { } s ? Format.Timestamp(s) : "—";
    public bool CanSeek => Start is not null;
}

/// <summary>主窗口的任务列表。集合同步放这里,不是 ViewModel 的职责。</summary>
public sealed class DownloadList
{
    public ObservableCollection<DownloadItemVM> All { get; } = [];

    private readonly Dictionary<string, DownloadItemVM> byId = new();

    /// <summary>
    /// 把主程序送来的快照合并进来:同一个 Id 改原有的对象,绑定就不会闪。
    /// </summary>
    public void Apply(JsonArray items)
    {
        // Keeps the snapshot's order, which becomes both the display order and the queue order.
        var ids = new List<string>();
        foreach (var raw in items)
        {
            // Entries that are not objects are skipped and never reach byId or the list.
            if (raw is not JsonObject obj) continue;
            var id = Json.Str(obj, "id");
            ids.Add(id);
            if (!byId.TryGetValue(id, out var vm))
            {
                vm = new DownloadItemVM(id);
                byId[id] = vm;
            }
            // Called for every item, so every binding refreshes even when its snapshot did not
            // change.
            vm.Update(obj);
        }

        // 队列名次:队列本来就按顺序排好了,"前面还有几个"就是倒着数——不用多问主程序要一个字段。
        var waiting = ids.Select(i => byId[i]).Where(v => v.IsQueued).ToList();
        // Queued items are taken in snapshot order, so the last one gets 0. Example: with three
        // queued, QueueAhead becomes 2, 1, 0.
        for (var i = 0; i < waiting.Count; i++)
        {
            var ahead = waiting.Count - 1 - i;
            if (waiting[i].QueueAhead != ahead)
            {
                waiting[i].QueueAhead = ahead;
                // Re-applies the same Raw only when the position changed, because this is how the
                // new QueueAhead reaches the bindings.
                waiting[i].Update(waiting[i].Raw);
            }
        }

        // 主程序已经不记得的任务(被清掉的),这里跟着清掉,免得一直占一行
        foreach (var gone in byId.Keys.Except(ids).ToList()) byId.Remove(gone);

        // Every id is still in byId here, since only ids absent from this snapshot were removed.
        Sync(All, ids.Select(i => byId[i]).ToList());
    }

    /// <summary>
    /// 让 <paramref name="target"/> 等于 <paramref name="wanted"/>,但只动变化的那几格。
    /// 直接 Clear() 再全部重插会让 ListBox 把整张列表重建一遍,完成一项就整列表闪一下。
    /// </summary>
    public static void Sync<T>(ObservableCollection<T> target, IList<T> wanted) where T : class
    {
        // Removal runs from the end so that the indices still to visit stay valid after each
        // RemoveAt.
        var keep = wanted.ToHashSet();
        for (var i = target.Count - 1; i >= 0; i--)
            if (!keep.Contains(target[i])) target.RemoveAt(i);

        // After removal, target holds only wanted items. Each index is either already right, moved
        // from further on, or filled with a new insert. Example: [A,B,C] to [C,A] removes B, then
        // moves C from index 1 to 0.
        for (var i = 0; i < wanted.Count; i++)
        {
            if (i < target.Count && ReferenceEquals(target[i], wanted[i])) continue;
            var from = target.IndexOf(wanted[i]);
            if (from >= 0) target.Move(from, i);
            else target.Insert(i, wanted[i]);
        }
    }
}

public sealed record Choice(string Id, string Label);

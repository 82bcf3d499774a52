/*
 * Tests the helpers that rows and cards share: DownloadList.Sync, which brings an observable
 * collection to a wanted order, the Format text helpers, and the JSON number readers. The Sync
 * cases record every collection event, so they check both the final contents and how few changes
 * it took.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text.Json.Nodes;
using Xunit;

namespace RecDown.Tests;

/// <summary>The rules the rows and cards rest on: list sync, number and time formats, JSON reading.</summary>
public class RuleTests
{
    /// <summary>
    /// Records each CollectionChanged event as short text, using only the first item of each event.
    /// It then runs Sync and checks that the collection ends equal to wanted.
    /// </summary>
    static List<string> Changes(ObservableCollection<string> target, string[] wanted)
    {
        var changes = new List<string>();
        target.CollectionChanged += (_, e) => changes.Add(e.Action switch
        {
            NotifyCollectionChangedAction.Remove => $"remove {e.OldItems![0]} at {e.OldStartingIndex}",
            NotifyCollectionChangedAction.Move => $"move {e.NewItems![0]} {e.OldStartingIndex}->{e.NewStartingIndex}",
            NotifyCollectionChangedAction.Add => $"insert {e.NewItems![0]} at {e.NewStartingIndex}",
            _ => e.Action.ToString(),
        });
        DownloadList.Sync(target, wanted);
        Assert.Equal(wanted, target);
        return changes;
    }

    [Fact]
    public void SyncMovesKeptItemsAndInsertsOnlyNewOnes()
    {
        // Going from A B C to C A takes one removal and one move. New items are inserted at their
        // wanted index, and an unchanged list raises no events.
        Assert.Equal(["remove B at 1", "move C 1->0"], Changes(["A", "B", "C"], ["C", "A"]));
        Assert.Equal(["insert N at 0", "insert M at 2"], Changes(["A", "B"], ["N", "A", "M", "B"]));
        Assert.Empty(Changes(["A", "B"], ["A", "B"]));
    }

    [Theory]
    [InlineData(-5, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1.0 KB")]
    [InlineData(1048575, "1024.0 KB")]
    [InlineData(1048576, "1.0 MB")]
    [InlineData(5368709120, "5.0 GB")]
    public void SizeSwitchesUnitsAt1024(long bytes, string text) => Assert.Equal(text, Format.Size(bytes));

    [Theory]
    [InlineData(-3, "0 秒")]
    [InlineData(0.2, "1 秒")]
    [InlineData(59.5, "1 分 0 秒")]
    [InlineData(3599, "59 分 59 秒")]
    [InlineData(3600, "1 小时 0 分")]
    public void RemainingTimeRoundsUpAndClamps(double seconds, string text) => Assert.Equal(text, Format.Duration(seconds));

    [Theory]
    [InlineData(-1, "0:00")]
    [InlineData(59.9, "0:59")]
    [InlineData(3599, "59:59")]
    [InlineData(3600, "1:00:00")]
    public void TimestampGainsHoursFromAnHour(double seconds, string text) => Assert.Equal(text, Format.Timestamp(seconds));

    [Theory]
    [InlineData(-0.1, "0%")]
    [InlineData(0.999, "99%")]
    [InlineData(1.5, "100%")]
    public void PercentRoundsDownAndClamps(double fraction, string text) => Assert.Equal(text, Format.Percent(fraction));

    [Fact]
    public void RelativeCountsBackFromNow()
    {
        var now = DateTime.Now;
        Assert.Equal("刚刚", Format.Relative(now.AddSeconds(-30)));
        // 5.5 minutes and 2.5 hours read as whole minutes and hours, rounded down. An old date is
        // written out in full with its year.
        Assert.Equal("5 分钟前", Format.Relative(now.AddMinutes(-5.5)));
        Assert.Equal("2 小时前", Format.Relative(now.AddHours(-2.5)));
        Assert.Equal("3 天前", Format.Relative(now.AddDays(-3)));
        Assert.Equal("2020年1月2日", Format.Relative(new DateTime(2020, 1, 2)));
    }

    [Fact]
    public void ShortLinkDropsTheSchemeAndCutsLongLinks()
    {
        Assert.Equal("www.example.com/watch?v=abc", Format.ShortLink("https://www.example.com/watch?v=abc"));
        // The scheme is removed first. The remaining 92 characters exceed the limit, so the result
        // is cut to 48 characters, the last of which is an ellipsis.
        var cut = Format.ShortLink("https://example.com/" + new string('x', 80));
        Assert.Equal(48, cut.Length);
        Assert.EndsWith("x…", cut);
        Assert.Equal("not a link", Format.ShortLink("not a link"));
    }

    [Fact]
    public void JsonNumbersFallBackOnStringsAndMissingKeys()
    {
        var node = JsonNode.Parse("""{"n":3.9,"s":"5","i":7}""");
        Assert.Equal(3.9, node.Num("n"));
        Assert.Equal(7, node.Num("i"));
        // Num treats a number stored as a string like a missing key and returns the fallback.
        // NumOrNull gives 0 for such a string and null only for a missing key. IntOrNull drops the
        // fraction, so 3.9 gives 3.
        Assert.Equal(-1, node.Num("s", -1));
        Assert.Equal(-1, node.Num("missing", -1));
        Assert.Equal(0, node.NumOrNull("s"));
        Assert.Null(node.NumOrNull("missing"));
        Assert.Equal(3, node.IntOrNull("n"));
        Assert.Null(node.IntOrNull("missing"));
    }
}

/*
 * Checks how download rows read the engine's JSON. Each test builds a DownloadItemVM or
 * DownloadList from literal JSON shaped like the engine's download entries, then asserts the text
 * and action flags the view model derives. Item creates one row with the fixed id "1" and applies
 * a single Update, so each case sees only the fields it sets.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RecDown.Tests;

/// <summary>The downloads list as the engine's `downloads` notices drive it.</summary>
public class DownloadItemTests
{
    static DownloadItemVM Item(string json)
    {
        var vm = new DownloadItemVM("1");
        vm.Update(JsonNode.Parse(json)!.AsObject());
        return vm;
    }

    /// <summary>
    /// The current time in Unix seconds with a millisecond fraction, which is the unit the
    /// choiceDeadline field carries in these cases.
    /// </summary>
    static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    [Fact]
    public void ListFollowsTheEngineSnapshots()
    {
        var list = new DownloadList();
        list.Apply(JsonNode.Parse("""
            [{"id":"c","status":"downloading"},{"id":"b","status":"queued"},{"id":"a","status":"queued"}]
            """)!.AsArray());
        var a = list.All[2];
        var c = list.All[0];

        // The second snapshot drops b, adds d at the top and marks c finished. The assertions
        // check that the list takes the new order, keeps the same row objects for a and c rather
        // than building new ones, and updates c in place.
        list.Apply(JsonNode.Parse("""
            [{"id":"d","status":"queued"},{"id":"c","status":"finished"},{"id":"a","status":"queued"}]
            """)!.AsArray());

        Assert.Equal(["d", "c", "a"], list.All.Select(i => i.Id));
        Assert.Same(a, list.All[2]);
        Assert.Same(c, list.All[1]);
        Assert.Equal("finished", c.Status);
        // Queue positions count from the end of the list: a, the last queued row, is next, and d
        // has one queued row (a) ahead of it. The finished c does not count.
        Assert.Equal("排队中 · 前面还有 1 个", list.All[0].StatusText);
        Assert.Equal("排队中 · 下一个就是它", a.StatusText);
    }

    [Fact]
    public void RunningPausedAndFinishedTasksReadRight()
    {
        var running = Item("""
            {"status":"downloading","fraction":0.5,"receivedBytes":1048576,"totalBytes":2097152,
             "bytesPerSecond":524288,"remainingSeconds":2}
            """);
        // 1048576 and 2097152 bytes read as 1.0 MB and 2.0 MB, 524288 bytes per second reads as
        // 512.0 KB/s, and fraction 0.5 reads as 50%.
        Assert.Equal("50% · 1.0 MB / 2.0 MB · 512.0 KB/s · 剩余 2 秒", running.StatusText);

        var paused = Item("""{"status":"paused","receivedBytes":1048576,"totalBytes":2097152}""");
        // A paused row keeps the byte counts but drops the percent, speed and time left, and its
        // progress bar is dimmed to half opacity.
        Assert.Equal("已暂停 · 1.0 MB / 2.0 MB", paused.StatusText);
        Assert.Equal(0.5, paused.ProgressOpacity);

        var finished = Item("""
            {"status":"finished","site":"example.com","totalBytes":2097152,"createdAt":1780000000,"fileExists":false}
            """);
        // The expected date goes through the same Format helpers, so the expected text does not
        // hard-code a local time.
        var date = Format.MonthDayTime(Format.FromUnix(1780000000));
        // With fileExists false, the meta line ends with a note that the file was moved or
        // deleted.
        Assert.Equal($"example.com · 2.0 MB · {date} · 文件已移动或删除", finished.MetaLine);
        Assert.False(finished.ShowStatusText);
    }

    [Fact]
    public void ChoosingAQuality()
    {
        var options = """
            "info":{"defaultHeight":720,"options":[{"height":1080,"label":"1080p"},{"height":720,"label":"720p","bytes":100}]}
            """;
        // The default option is the one whose height equals defaultHeight, here 720. An option
        // without bytes gives a null Bytes.
        var counting = Item($$"""{"status":"choosing","choiceDeadline":{{Now + 2.5}},{{options}}}""");
        Assert.Equal([false, true], counting.Options.Select(o => o.IsDefault));
        Assert.Equal(100, counting.Options[1].Bytes);
        Assert.Null(counting.Options[0].Bytes);
        Assert.Equal("720p", counting.DefaultLabel);
        // A deadline 2.5 seconds away shows as 3 because the countdown rounds up. A deadline
        // already passed, as in late, clamps to 0.
        Assert.Equal("3 秒后自动用 720p", counting.CountdownText);
        Assert.True(counting.CanHold);
        Assert.True(counting.CanStartNow);

        var late = Item($$"""{"status":"choosing","choiceDeadline":{{Now - 5}},{{options}}}""");
        Assert.Equal("0 秒后自动用 720p", late.CountdownText);

        // Once the choice is held, the countdown gives way to a prompt to pick a quality, and
        // holding is no longer offered.
        var held = Item($$"""{"status":"choosing","choiceHeld":true,"choiceDeadline":{{Now + 9}},{{options}}}""");
        Assert.Equal("选一个画质开始下载", held.CountdownText);
        Assert.False(held.CanHold);

        // Without defaultHeight no option is the default, so the row can neither start now nor
        // hold a countdown.
        var noDefault = Item("""{"status":"choosing","info":{"options":[{"height":480,"label":"480p"}]}}""");
        Assert.False(noDefault.CanStartNow);
        Assert.False(noDefault.CanHold);
    }

    [Fact]
    public void AFailedTaskExplainsItself()
    {
        // For a failure of kind unknown, the row shows the raw message and not the failure's
        // title.
        var unknown = Item("""{"status":"failed","message":"raw error","failure":{"kind":"unknown","title":"x"}}""");
        Assert.Equal("raw error", unknown.FailureTitle);
        Assert.False(unknown.ShowLoginButton);

        var loggedOut = Item("""
            {"status":"failed","failure":{"kind":"login","title":"需要登录","hint":"登录后重试","suggestsCookies":true},
             "account":{"id":"example.com","name":"example.com","loginUrl":"https://example.com/","loggedIn":false}}
            """);
        Assert.Equal("需要登录", loggedOut.FailureTitle);
        // The login button appears for a login failure that suggests cookies and names an account.
        // Its text switches from signing in to signing in again once the account's loggedIn is
        // true, and with no account there is no button.
        Assert.True(loggedOut.ShowLoginButton);
        Assert.Equal("在 RecDown 里登录 example.com", loggedOut.LoginButtonText);

        var loggedIn = Item("""
            {"status":"failed","failure":{"kind":"login","suggestsCookies":true},
             "account":{"id":"example.com","name":"example.com","loggedIn":true}}
            """);
        Assert.Equal("重新登录 example.com", loggedIn.LoginButtonText);

        var noAccount = Item("""{"status":"failed","failure":{"kind":"login","suggestsCookies":true}}""");
        Assert.False(noAccount.ShowLoginButton);

        var locked = Item("""
            {"status":"choosing","info":{"locked":[{"name":"1080p","reason":"login"},{"name":"4K","reason":"membership"}]},
             "account":{"id":"example.com","name":"example.com","loggedIn":false}}
            """);
        // Locked names are joined with 、, and because the reasons mix login and membership, the
        // text names both.
        Assert.Equal("1080p、4K 需要登录或大会员", locked.LockedText);
        Assert.True(locked.ShowLockedLogin);

        var members = Item("""
            {"status":"choosing","info":{"locked":[{"name":"4K","reason":"membership"}]},
             "account":{"id":"example.com","name":"example.com","loggedIn":false}}
            """);
        Assert.Equal("4K 需要大会员", members.LockedText);
        // When every locked option has the membership reason only, no login link is shown.
        Assert.False(members.ShowLockedLogin);
    }

    /// <summary>
    /// Each row maps a status and whether the file exists to the six action flags. A finished task
    /// offers reveal when the file is there and redownload when it is not, and failed and cancelled
    /// tasks both offer only retry.
    /// </summary>
    [Theory]
    //          status         exists pause  resume cancel retry  reveal redownload
    [InlineData("queued",      false, true,  false, true,  false, false, false)]
    [InlineData("downloading", false, true,  false, true,  false, false, false)]
    [InlineData("paused",      false, false, true,  true,  false, false, false)]
    [InlineData("finished",    true,  false, false, false, false, true,  false)]
    [InlineData("finished",    false, false, false, false, false, false, true)]
    [InlineData("failed",      false, false, false, false, true,  false, false)]
    [InlineData("cancelled",   false, false, false, false, true,  false, false)]
    public void EachStatusOffersItsActions(string status, bool exists, bool pause, bool resume, bool cancel,
        bool retry, bool reveal, bool redownload)
    {
        var item = Item($$"""{"status":"{{status}}","fileExists":{{(exists ? "true" : "false")}}}""");
        Assert.Equal(
            (pause, resume, cancel, retry, reveal, redownload),
            (item.CanPause, item.CanResume, item.CanCancel, item.CanRetry, item.CanReveal, item.CanRedownload));
    }
}

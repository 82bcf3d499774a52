/*
 * Checks the caption and search-hit fields that LibraryEntryVM derives from one library entry in
 * JSON.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RecDown.Tests;

/// <summary>The media library's cards and search hits, as the engine's `library` answer fills them.</summary>
public class LibraryEntryTests
{
    [Fact]
    public void CardCaptionAndTranscriptHit()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var fromSite = new LibraryEntryVM(JsonNode.Parse($$$"""
            {"id":"a.mp4","ext":"mp4","site":"example.com","addedAt":{{{now}}},
             "match":{"field":"transcript","snippet":"说到这里","time":75.6}}
            """)!);
        // addedAt is the current Unix second, so the relative time reads 刚刚. The caption joins the
        // site, the extension and that time.
        Assert.Equal("example.com · mp4 · 刚刚", fromSite.Caption);
        Assert.True(fromSite.IsTranscriptMatch);
        Assert.Equal("说到这里", fromSite.Snippet);
        // A transcript hit at 75.6 seconds shows as 1:15, with the fractional second dropped.
        Assert.Equal("1:15", fromSite.MatchTime);

        var local = new LibraryEntryVM(JsonNode.Parse($$$"""
            {"id":"b.mp3","ext":"mp3","addedAt":{{{now}}},"match":{"field":"title"}}
            """)!);
        // Without a site the caption starts at the extension, and a title match carries no time.
        Assert.Equal("mp3 · 刚刚", local.Caption);
        Assert.False(local.IsTranscriptMatch);
        Assert.Null(local.MatchTime);
    }
}

// Stand-in for the RecDown download engine: site logins, saved as the cookies the app's login
// window hands over, and sent along with the downloads from that site.
using System.Text.Json.Nodes;

namespace RecDown.Engine;

static class Accounts
{
    /// <summary>logins.json: account id → {cookies, savedAt}.</summary>
    static readonly JsonObject saved = Store.Read("logins.json");

    static string IdOf(Uri uri) => uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;

    /// <summary>The account id of a link; null when it is no absolute address.</summary>
    public static string? IdOf(string link) => Uri.TryCreate(link, UriKind.Absolute, out var uri) ? IdOf(uri) : null;

    /// <summary>The account of an http(s) address: the host without www.; null for anything else.</summary>
    public static JsonObject? Account(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return null;
        var id = IdOf(uri);
        return new JsonObject
        {
            ["id"] = id,
            ["name"] = id,
            ["loginUrl"] = uri.GetLeftPart(UriPartial.Authority) + "/",
            ["loggedIn"] = Valid(id),
        };
    }

    static IEnumerable<JsonNode?> LiveCookies(string id)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A session cookie (-1) counts as live: the engine cannot tell when the browser session ends.
        return Json.Arr(saved[id], "cookies").Where(c => Json.Num(c, "expires", -1) is var e && (e < 0 || e > now));
    }

    static bool Valid(string id) => LiveCookies(id).Any();

    /// <summary>The Cookie header of the saved login for the link's host, if there is one.</summary>
    public static string? CookieHeader(string link)
    {
        if (IdOf(link) is not { } id) return null;
        var pairs = LiveCookies(id).Select(c => Json.Str(c, "name") + "=" + Json.Str(c, "value")).ToList();
        return pairs.Count > 0 ? string.Join("; ", pairs) : null;
    }

    public static JsonObject Logins()
    {
        var logins = new JsonArray();
        foreach (var (id, login) in saved)
        {
            // The login page is the one of a task from that site, else the site's https address.
            var link = Downloads.All.Select(t => t.Link).FirstOrDefault(l => IdOf(l) == id) ?? $"https://{id}/";
            logins.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = id,
                ["account"] = Account(link),
                ["valid"] = Valid(id),
                ["savedAt"] = Json.Num(login, "savedAt"),
            });
        }
        var known = new JsonArray();
        foreach (var account in Downloads.All.Select(t => Account(t.Link)).OfType<JsonObject>()
                     .DistinctBy(a => Json.Str(a, "id")).Where(a => !saved.ContainsKey(Json.Str(a, "id"))))
            known.Add(account);
        return new JsonObject { ["logins"] = logins, ["known"] = known };
    }

    public static JsonObject SaveLogin(string id, JsonArray cookies)
    {
        if (id.Length == 0) throw new EngineError("不知道这是哪个网站的登录");
        saved[id] = new JsonObject { ["cookies"] = cookies.DeepClone(), ["savedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        Downloads.AskLockedAgain(id);
        return Changed();
    }

    public static JsonObject RemoveLogin(string id)
    {
        saved.Remove(id);
        return Changed();
    }

    static JsonObject Changed()
    {
        Store.Write("logins.json", saved);
        Program.Notice("logins");
        // Tasks carry their account's loggedIn, which has just changed.
        Downloads.Changed();
        return [];
    }
}

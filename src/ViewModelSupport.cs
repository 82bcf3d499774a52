using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace RecDown;

/// <summary>可绑定对象的共同底座。</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// WPF reads an empty property name as "every property changed", so one notice refreshes all
    /// bindings of the object.
    /// </summary>
    protected void RaiseAll() => Raise("");
}

/// <summary>一个网站的登录账号，引擎给什么就是什么。</summary>
public sealed record SiteAccountInfo(string Id, string Name, string LoginUrl, bool LoggedIn)
{
    /// <summary>
    /// A missing node gives null, so a task without account info shows no login button.
    /// </summary>
    public static SiteAccountInfo? From(JsonNode? node) => node is null
        ? null
        : new SiteAccountInfo(Json.Str(node, "id"), Json.Str(node, "name"), Json.Str(node, "loginUrl"),
            Json.Bool(node, "loggedIn"));
}

/// <summary>选画质时的一档。</summary>
public sealed class QualityOption
{
    public int Height { get; init; }
    public long? Bytes { get; init; }
    public string Label { get; init; } = "";
    public bool Exact { get; init; }
    public bool IsDefault { get; init; }
}

/// <summary>主窗口左边的任务分类。</summary>
public enum DownloadFilter
{
    All,
    Active,
    Finished,
    Failed,
}

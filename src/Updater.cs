using System;
using System.Threading.Tasks;
using System.Windows;

namespace RecDown;

/// <summary>问引擎有没有新版本。</summary>
internal static class Updater
{
    /// <summary>
    /// A manual check always answers; the automatic one at start speaks only when there is an
    /// update, and logs its failures instead of showing them.
    /// </summary>
    public static async Task Check(Window owner, bool manual)
    {
        try
        {
            var r = await EngineClient.Shared.Call("checkUpdate");
            if (Json.Bool(r, "available"))
            {
                var notes = Json.Str(r, "notes");
                if (Dialogs.Ask(owner, $"RecDown {Json.Str(r, "version")} 可以更新了",
                        notes.Length > 0 ? notes : "要现在去下载新版本吗？", "去下载", "以后再说"))
                    Shell.OpenUrl(Json.Str(r, "url"));
            }
            else if (manual) Dialogs.Info(owner, "已经是最新版本", App.VersionDisplay);
        }
        catch (Exception e)
        {
            if (manual) Dialogs.Error(owner, "检查更新失败", e.Message);
            else Log.Write("检查更新失败：" + e.Message);
        }
    }
}

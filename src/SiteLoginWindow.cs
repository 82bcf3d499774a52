using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RecDown;

/// <summary>在 RecDown 里登录一个网站：登录完点「完成」，引擎拿到这个网站的 Cookie。</summary>
public sealed class SiteLoginWindow : Window
{
    readonly SiteAccountInfo account;
    readonly WebView2 web = new();
    readonly Button done = new() { Content = "完成", Padding = new Thickness(16, 4, 16, 4), IsEnabled = false };

    public static void Show(SiteAccountInfo account)
        => new SiteLoginWindow(account) { Owner = MainWindow.Current }.Show();

    SiteLoginWindow(SiteAccountInfo account)
    {
        this.account = account;
        Title = "登录 " + account.Name;
        Width = 960;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Native.FitToWorkArea(this, 24);

        var hint = new TextBlock { Text = "在网页里登录好以后，点「完成」。", VerticalAlignment = VerticalAlignment.Center };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "OnSurfaceVariantBrush");
        var bar = new DockPanel { Margin = new Thickness(12, 8, 12, 8) };
        DockPanel.SetDock(done, Dock.Right);
        bar.Children.Add(done);
        bar.Children.Add(hint);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(web);
        Content = root;

        done.Click += Done;
        Loaded += async (_, _) =>
        {
            try
            {
                // A folder of its own: the library player's environment runs with other options,
                // and two environments cannot share one folder with different options.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.DataDirectory, "LoginWebView2"));
                await web.EnsureCoreWebView2Async(env);
                web.CoreWebView2.Navigate(account.LoginUrl);
                done.IsEnabled = true;
            }
            catch (Exception e)
            {
                Dialogs.Error(this, "打不开登录页", e.Message);
                Close();
            }
        };
    }

    async void Done(object sender, RoutedEventArgs e)
    {
        done.IsEnabled = false;
        try
        {
            var cookies = (await web.CoreWebView2.CookieManager.GetCookiesAsync(account.LoginUrl)).Select(c => new
            {
                name = c.Name,
                value = c.Value,
                domain = c.Domain,
                path = c.Path,
                expires = c.IsSession ? -1 : new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeSeconds(),
                secure = c.IsSecure,
                httpOnly = c.IsHttpOnly,
            }).ToList();
            await EngineClient.Shared.Call("saveLogin", new { id = account.Id, cookies });
            Close();
        }
        catch (Exception error)
        {
            Dialogs.Error(this, "登录没有保存", error.Message);
            done.IsEnabled = true;
        }
    }
}

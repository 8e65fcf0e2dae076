using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CyroRex;

/// <summary>Okno gry web: zainstalowany folder gry w WebView2.</summary>
public sealed class WebGameWindow : Window
{
    private readonly GameEntry game;
    private readonly string dir;
    private readonly WebView2 view = new();

    /// <summary>Query string given to the game page, without the "?".</summary>
    public string? Query { get; set; }

    /// <summary>
    /// Raised once the core is ready, before the game page is opened, so listeners see the page
    /// load.
    /// </summary>
    public event Action<CoreWebView2>? CoreReady;

    public WebGameWindow(GameEntry game, string dir, bool fullscreen)
    {
        this.game = game;
        this.dir = dir;
        Title = game.Name;
        Width = 1280;
        Height = 800;
        Background = Brushes.Black;
        if (fullscreen)
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        Content = view;
        Loaded += async (_, _) => await OpenAsync();
    }

    private async Task OpenAsync()
    {
        await view.EnsureCoreWebView2Async();
        var core = view.CoreWebView2;
        // The game folder is served under the game's own host, so the page gets a real https
        // origin (and its own localStorage) instead of file://.
        core.SetVirtualHostNameToFolderMapping(game.WebHost, Path.GetFullPath(dir), CoreWebView2HostResourceAccessKind.Allow);
        // The page reads window.budboxDesktop to know it runs in the PC launcher.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.budboxDesktop = { version: " + JsonSerializer.Serialize(App.Version) + " };");
        CoreReady?.Invoke(core);
        core.Navigate($"https://{game.WebHost}/{game.Exe}" + (Query != null ? "?" + Query : ""));
    }
}

/*
 * Chooses at startup between two command-line self-tests and the normal main window. With
 * `--test-update` it loads a game's manifest through Updater, plans and applies the update into a
 * folder, then plans again to check that nothing is missing or extra. Each step is appended to a
 * log beside that folder, and the process exits with code 0 or 1. With `--test-web` it opens a
 * WebGameWindow and watches DevTools and network events once the browser core is ready. It then
 * waits, records the page state and a PNG preview, and closes the window. Any other arguments open
 * MainWindow.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CyroRex;

public partial class App
{
    public static string Version
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // `--test-update <folder> <kanał>` — test aktualizacji poza oknem.
        if (e.Args.Length >= 3 && e.Args[0] == "--test-update")
        {
            var dir = e.Args[1];
            // The log goes beside the folder, not inside it: for C:\g\ the trailing separator is
            // trimmed and the log becomes C:\g.test.log, so logging leaves the folder's contents
            // alone.
            var log = dir.TrimEnd('\\', '/') + ".test.log";
            try
            {
                using var http = Updater.NewClient();
                var gi = Array.IndexOf(e.Args, "--gra");
                // --gra picks the game by id. Without it "ixvevik" is used, and an unknown id
                // falls back to the first listed game.
                var game = Games.All.Find(x => x.Id == (gi >= 0 && gi + 1 < e.Args.Length ? e.Args[gi + 1] : "ixvevik"))
                           ?? Games.All[0];
                // Web games read their manifest from WebManifest and ignore the channel argument.
                var manifest = game.IsWeb
                    ? await Updater.FetchWebManifest(http, game.WebManifest, CancellationToken.None)
                    : await Updater.FetchManifest(http, game.UpdateBase, e.Args[2], CancellationToken.None);
                // `--full` anywhere in the arguments turns on the third MakePlan argument.
                var plan = Updater.MakePlan(manifest, dir, Array.IndexOf(e.Args, "--full") >= 0, null);
                // Records the channel and version from the manifest, the number and total bytes of
                // files to fetch, and the count of files to remove.
                File.AppendAllText(log, $"{DateTime.Now:O} kanał {manifest.Channel} wersja {manifest.Version}: do pobrania {plan.Download.Count} plików ({plan.DownloadBytes} B), do usunięcia {plan.Remove.Count}\n");
                // The stopwatch starts after planning and logging, so the timed span covers only
                // Apply.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Web games get no token and fetch each file from WebFiles. Other games take
                // TALVELIO_TOKEN from the environment.
                await Updater.Apply(http, game.UpdateBase, manifest, plan, dir, null,
                    CancellationToken.None,
                    game.IsWeb ? null : Environment.GetEnvironmentVariable("TALVELIO_TOKEN"),
                    game.IsWeb ? (RemoteFile f) => Updater.WebFileUrl(game.WebFiles, f) : null);
                File.AppendAllText(log, $"{DateTime.Now:O} pobieranie i instalacja: {clock.Elapsed.TotalSeconds:0.0} s\n");
                // The check after installing always passes true, the value `--full` sets, and
                // plans against the same manifest and folder.
                var after = Updater.MakePlan(manifest, dir, true, null);
                // "OK" only when the second plan has nothing to download and nothing to remove;
                // any leftover is logged as an error.
                File.AppendAllText(log, $"{DateTime.Now:O} po instalacji: brakuje {after.Download.Count}, nadmiarowych {after.Remove.Count} — {(after.Download.Count == 0 && after.Remove.Count == 0 ? "OK" : "BŁĄD")}\n");
                // Exit code 0 follows even when the check logged an error, since only an exception
                // reaches Shutdown(1).
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // Any exception, from fetching the manifest to applying it, is logged with its
                // full text and ends the process with code 1.
                File.AppendAllText(log, $"{DateTime.Now:O} BŁĄD: {ex}\n");
                Shutdown(1);
            }
            // Returning here keeps MainWindow from opening; the application ends through Shutdown
            // instead.
            return;
        }
        // `--test-web <folder> [sekundy] [--query ...]` — test okna gry web.
        if (e.Args.Length >= 2 && e.Args[0] == "--test-web")
        {
            var dir = e.Args[1];
            var log = dir.TrimEnd('\\', '/') + ".test.log";
            // Wait time in seconds comes from the third argument when it parses as an integer,
            // otherwise 40. For example, `--test-web D:\x --gra id` waits 40 because "--gra" does
            // not parse.
            var secs = e.Args.Length >= 3 && int.TryParse(e.Args[2], out var s) ? s : 40;
            var gi = Array.IndexOf(e.Args, "--gra");
            // Without `--gra` a fixed default id is used. An unknown id makes Find return null,
            // and that null goes to WebGameWindow, as this path has no fallback to the first game.
            var game = Games.All.Find(x => x.Id == (gi >= 0 && gi + 1 < e.Args.Length ? e.Args[gi + 1] : "budbox3d"));
            var query = Array.IndexOf(e.Args, "--query");
            var w = new WebGameWindow(game, dir, false)
            {
                Query = query >= 0 && query + 1 < e.Args.Length ? e.Args[query + 1] : null,
            };
            // The handler is attached before Show, so it is in place when the window raises
            // CoreReady. All waiting, logging and the final Close happen inside it.
            w.CoreReady += async core =>
            {
                try
                {
                    // Runtime events are only delivered after Runtime.enable, so this call must
                    // come before the two receivers below can log anything.
                    await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
                    // Exception payloads are cut to at most 600 characters. Math.Min keeps shorter
                    // payloads from throwing on the range.
                    core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived +=
                        (_, a) => File.AppendAllText(log, "WYJĄTEK " + a.ParameterObjectAsJson[..Math.Min(600, a.ParameterObjectAsJson.Length)] + "\n");
                    core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived +=
                        (_, a) =>
                        {
                            // Only console calls whose JSON carries type "error" or "warning" are
                            // logged, cut to 400 characters; log and info calls are dropped.
                            if (a.ParameterObjectAsJson.Contains("\"type\":\"error\"") || a.ParameterObjectAsJson.Contains("\"type\":\"warning\""))
                                File.AppendAllText(log, "KONSOLA " + a.ParameterObjectAsJson[..Math.Min(400, a.ParameterObjectAsJson.Length)] + "\n");
                        };
                    core.WebResourceResponseReceived += (_, a) =>
                    {
                        // Every response with status 400 or higher is logged with its request URI,
                        // subresources included.
                        if (a.Response.StatusCode >= 400)
                            File.AppendAllText(log, $"HTTP {a.Response.StatusCode} {a.Request.Uri}\n");
                    };
                    // `--skrypt` wykonuje na stronie gry skrypt testowy po załadowaniu,
                    // przed sprawdzeniem stanu.
                    var js = Array.IndexOf(e.Args, "--skrypt");
                    if (js >= 0 && js + 1 < e.Args.Length)
                    {
                        // With a script, a fixed 12-second wait comes before it and the secs wait
                        // after it, so the state is read about 12 + secs seconds after the core is
                        // ready.
                        await Task.Delay(12000);
                        var wynik = await core.ExecuteScriptAsync(File.ReadAllText(e.Args[js + 1]));
                        File.AppendAllText(log, $"{DateTime.Now:O} skrypt: {wynik}\n");
                    }
                    await Task.Delay(secs * 1000);
                    // Reads one JSON object from the page: address, title, number of canvas
                    // elements, whether a certain window global is set, number of localStorage
                    // keys and the user agent.
                    var state = await core.ExecuteScriptAsync("JSON.stringify({url:location.href,tytul:document.title,canvas:document.querySelectorAll('canvas').length,pc:!!window.budboxDesktop,ls:Object.keys(localStorage).length,ua:navigator.userAgent})");
                    File.AppendAllText(log, $"{DateTime.Now:O} stan strony: {state}\n");
                    // The preview is saved beside the folder as `<folder>.zrzut.png`. await using
                    // closes the file only after CapturePreviewAsync has finished writing.
                    await using (var png = File.Create(dir.TrimEnd('\\', '/') + ".zrzut.png"))
                        await core.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, png);
                }
                catch (Exception ex)
                {
                    File.AppendAllText(log, "BŁĄD testu okna: " + ex + "\n");
                }
                // Close runs after both success and failure, so a finished test does not leave the
                // window open.
                w.Close();
            };
            // Show returns at once and the handler runs later, so OnStartup ends before the test
            // does.
            w.Show();
            return;
        }
        // Reached when no test switch matches, including either switch given with too few
        // arguments.
        new MainWindow().Show();
    }
}

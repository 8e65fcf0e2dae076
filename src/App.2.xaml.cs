using System;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace CyroRex;

public partial class App : Application
{
    /// Wersja launchera z metadanych złożenia.
    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The method is async void, so an exception escaping here cannot be awaited and would end the
    /// application; the headless branch therefore catches everything and reports through the log
    /// and exit code.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Tryb testu aktualizacji (bez okna): --test-update <folder> <link-do-manifestu> [--gra <id>] [--full]
        // Pobiera pliki i ZAPISUJE do folderu testowego (nie ruszaj folderu działającej gry) — instalacja na kopii.
        if (e.Args.Length >= 3 && e.Args[0] == "--test-update")
        {
            string dir = e.Args[1];
            // The log sits beside the test folder, not inside it, so it is never counted by the
            // post-install plan as an extra file.
            string log = dir.TrimEnd('\\', '/') + ".test.log";
            try
            {
                using var http = Updater.NewClient();
                int gi = Array.IndexOf(e.Args, "--gra");
                // An unknown or missing --gra value falls back to ixvevik, and failing that to
                // the first catalogue entry, so a test run always has a game.
                var game = Games.All.Find(x => x.Id == (gi >= 0 && gi + 1 < e.Args.Length ? e.Args[gi + 1] : "ixvevik")) ?? Games.All[0];
                var man = await Updater.FetchManifest(http, game.UpdateBase, e.Args[2], CancellationToken.None);
                var plan = Updater.MakePlan(man, dir, full: Array.IndexOf(e.Args, "--full") >= 0);
                System.IO.File.AppendAllText(log, $"{DateTime.Now:O} kanał {man.Channel} wersja {man.Version}: do pobrania {plan.Download.Count} plików ({plan.DownloadBytes} B), do usunięcia {plan.Remove.Count}\n");
                await Updater.Apply(http, game.UpdateBase, man, plan, dir, null, CancellationToken.None, Environment.GetEnvironmentVariable("TALVELIO_TOKEN"));
                // A second full plan against the same manifest should be empty after a correct
                // install; any file still to download or remove is logged as an error.
                var plan2 = Updater.MakePlan(man, dir, full: true);
                System.IO.File.AppendAllText(log, $"{DateTime.Now:O} po instalacji: brakuje {plan2.Download.Count}, nadmiarowych {plan2.Remove.Count} — {(plan2.Download.Count==0 && plan2.Remove.Count==0 ? "OK" : "BŁĄD")}\n");
                // Shutdown is called explicitly because no window is shown and exit code 0 or 1
                // carries the result.
                Shutdown(0);
            }
            catch (Exception ex)
            {
                System.IO.File.AppendAllText(log, $"{DateTime.Now:O} BŁĄD: {ex}\n");
                Shutdown(1);
            }
            return;
        }
        new MainWindow().Show();
    }
}

/*
 * Runs the launcher's main window. It keeps the selected game entry, the signed-in account and the
 * result of the latest update check, and turns them into one State that sets the main button and
 * the status line. Startup restores the account, selects the saved game and refreshes the game
 * list, and a 30-minute timer repeats the launcher and list checks. Selecting a game clears
 * manifest and plan and runs CheckAsync, which fetches a manifest, builds a plan off the UI thread
 * and picks a state; MainClick then acts on that state by logging in, installing or launching.
 * Closing the window cancels the shared token.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

namespace CyroRex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once when the window is built; every setting change below is written back at once
    /// through Save.
    /// </summary>
    private readonly Config cfg = Config.Load();
    private readonly HttpClient http = Updater.NewClient();
    /// <summary>
    /// Cancelled in OnClosed, so fetches, checks and installs that got this token stop once the
    /// window closes.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Compared with list entries by reference, so after a list refresh it must be swapped for the
    /// new entry with the same Id.
    /// </summary>
    private GameEntry game;
    /// <summary>
    /// Set by CheckAsync for the game selected at that moment and cleared by SelectGame;
    /// InstallAsync does nothing while either is null.
    /// </summary>
    private Manifest manifest;
    private Plan plan;
    private State state = State.Checking;
    private LauncherRelease launcherRelease;
    private Server.Account account;
    /// <summary>
    /// Each CheckAsync increments this and keeps its own copy; after every await a check whose copy
    /// no longer matches drops its result, so only the newest check writes manifest, plan and
    /// state.
    /// </summary>
    private int checkSerial;

    /// <summary>
    /// Checking, Busy and Running disable the main button in SetState; Busy and Running also block
    /// game switching, repair, folder moves and automatic rechecks.
    /// </summary>
    private enum State
    {
        Checking, LoginNeeded, NoAccess, NotInstalled, UpdateAvailable, Ready, Busy, Offline, Running, External
    }

    /// <summary>
    /// Row bound to GameList; Back and Edge mark the selected entry with a tinted fill and a
    /// 3-pixel left edge.
    /// </summary>
    private sealed class GameRow
    {
        public string Id { get; init; }
        public string Name { get; init; }
        public string Status { get; init; }
        public Brush Back { get; init; }
        public Thickness Edge { get; init; }
    }

    public MainWindow()
    {
        InitializeComponent();
        LauncherVersion.Text = "LAUNCHER " + App.Version;
        Server.CleanupOldLauncher();
        Games.LoadCached();
        // Falls back to the first entry when the saved Id is not in the list.
        game = Games.All.FirstOrDefault(g => g.Id == cfg.Selected) ?? Games.All[0];
        // Startup waits for Loaded so every named control exists before it is filled.
        Loaded += async (_, _) => await StartupAsync();
    }

    private async Task StartupAsync()
    {
        // The launcher check runs unawaited; the game list refresh starts here and runs alongside
        // the account restore.
        _ = CheckLauncherAsync();
        var gamesTask = Games.RefreshAsync(http, cts.Token);
        // The account is restored before the first selection because CheckAsync and OwnedText both
        // read it.
        await RestoreAccountAsync();
        await SelectGame(game);
        await ApplyGameListAsync(await gamesTask);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // Each tick checks the launcher first and then refreshes and applies the game list.
        timer.Tick += async (_, _) => { await CheckLauncherAsync(); await ApplyGameListAsync(await Games.RefreshAsync(http, cts.Token)); };
        timer.Start();
    }

    private async Task ApplyGameListAsync(bool changed)
    {
        // An unchanged list needs no redraw or reselection.
        if (!changed) return;
        var current = Games.All.FirstOrDefault(g => g.Id == game.Id);
        // While an install, move or game is running, reselecting would clear manifest and plan and
        // start a check that ends the state, so only the reference is rebound and the list
        // redrawn.
        if (state is State.Busy or State.Running)
        {
            if (current != null) game = current;
            DrawLibrary();
        }
        else await SelectGame(current ?? Games.All[0]);
    }

    /// <summary>
    /// Rebuilds every row on each call; link entries show their own LinkStatus, the rest the
    /// ownership text, and the selected entry gets a fill with alpha 64 of 255.
    /// </summary>
    private void DrawLibrary() => GameList.ItemsSource = Games.All.Select(g => new GameRow
    {
        Id = g.Id, Name = g.Name, Status = g.Kind == "link" ? g.LinkStatus : OwnedText(g),
        Back = ReferenceEquals(g, game) ? new SolidColorBrush(Color.FromArgb(64, 211, 154, 74)) : Brushes.Transparent,
        Edge = ReferenceEquals(g, game) ? new Thickness(3, 0, 0, 0) : new Thickness(0)
    }).ToList();

    /// <summary>
    /// An empty stored version counts as not installed. The order matters: signed in without the
    /// game wins over installed. Example: signed out with the game installed skips the first test
    /// because account is null and returns the installed text.
    /// </summary>
    private string OwnedText(GameEntry g)
    {
        var installed = Updater.ReadState(cfg.GameDir(g));
        var owned = account?.Games.FirstOrDefault(o => o.Game == g.Id);
        if (account != null && owned == null) return "brak na koncie";
        if (installed.Version != "") return "zainstalowana";
        if (owned == null) return "zaloguj się";
        return owned.Kinds.Contains("full") ? "na koncie" : "dostęp do testów";
    }

    private async void GameClick(object sender, RoutedEventArgs e)
    {
        // The sender's Tag holds the game Id; clicks during Busy or Running are ignored.
        if (state is State.Busy or State.Running) return;
        var next = Games.All.FirstOrDefault(x => x.Id == (string)((FrameworkElement)sender).Tag);
        if (next != null && !ReferenceEquals(next, game)) await SelectGame(next);
    }

    /// <summary>
    /// Clears manifest and plan before the new check so a click in the meantime cannot install the
    /// previous game's files. The backdrop and news load unawaited; only the check is awaited.
    /// </summary>
    private async Task SelectGame(GameEntry g)
    {
        game = g;
        cfg.Selected = g.Id;
        cfg.Save();
        manifest = null;
        plan = null;
        GameEyebrow.Text = g.Eyebrow;
        GameTitle.Text = g.Name;
        GameSubtitle.Text = g.Subtitle;
        GameAbout.Text = g.About;
        _ = SetBackdropAsync(g);
        SettingsButton.Visibility = g.Kind == "link" ? Visibility.Collapsed : Visibility.Visible;
        NotesText.Text = "";
        DrawLibrary();
        ShowChannel();
        _ = LoadNewsAsync(g);
        await CheckAsync(false);
    }

    private async Task SetBackdropAsync(GameEntry g)
    {
        Backdrop.Source = null;
        try
        {
            var src = g.Background;
            // A remote address is swapped for the local path returned by BackgroundFileAsync.
            if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                src = await Games.BackgroundFileAsync(http, src, cts.Token);
            // After the await the selection may have moved on; the image of a game no longer shown
            // is dropped.
            if (!ReferenceEquals(g, game) || string.IsNullOrEmpty(src)) return;
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(src);
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards. Any failure leaves the backdrop empty.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            Backdrop.Source = img;
        }
        catch { }
    }

    /// <summary>
    /// The only place state changes. The Offline label depends on whether the game file exists,
    /// matching the Offline branch of MainClick.
    /// </summary>
    private void SetState(State s, string status)
    {
        state = s;
        StatusText.Text = status;
        MainButton.IsEnabled = s is not (State.Checking or State.Busy or State.Running);
        MainButton.Content = s switch
        {
            State.LoginNeeded => "ZALOGUJ SIĘ",
            State.NoAccess => "DODAJ KLUCZ",
            State.NotInstalled => "POBIERZ GRĘ",
            State.UpdateAvailable => "AKTUALIZUJ",
            State.Ready => "GRAJ",
            State.Offline => File.Exists(GameExe) ? "GRAJ" : "SPRÓBUJ PONOWNIE",
            State.Running => "W GRZE",
            State.External => game.LinkLabel,
            _ => "PROSZĘ CZEKAĆ…"
        };
        // The progress bar stays visible only in Busy; a full check shows it again after calling
        // this.
        if (s != State.Busy) Bar.Visibility = Visibility.Hidden;
        // Redrawn so the list's ownership texts follow account changes made just before.
        DrawLibrary();
    }

    private string GameDir => cfg.GameDir(game);
    /// <summary>
    /// Uses the manifest's file name once a check has set one and the game entry's name before
    /// that.
    /// </summary>
    private string GameExe => Path.Combine(GameDir, manifest?.Exe ?? game.Exe);

    /// <summary>
    /// Any entry for this game counts, whatever its kinds; false when signed out.
    /// </summary>
    private bool HasAccess => account?.Games.Any(o => o.Game == game.Id) == true;

    private void ShowChannel()
    {
        // Link entries have no channel or installed version, so both texts are cleared.
        if (game.Kind == "link") { ChannelText.Text = ""; VersionText.Text = ""; return; }
        ChannelText.Text = "KANAŁ: " + (cfg.Channel(game) == "testy" ? "TESTY" : "STABILNA");
        var installed = Updater.ReadState(GameDir);
        VersionText.Text = installed.Version != "" ? "zainstalowana: " + installed.Version : "gra nie jest zainstalowana";
    }

    private async Task CheckAsync(bool full)
    {
        // Incremented before the early exits too, so even a check that returns at once invalidates
        // an older one still waiting.
        var serial = ++checkSerial;
        // The game is captured so the fetch and plan use the entry the check started for.
        var before = game;
        if (before.Kind == "link")
        {
            SetState(State.External, before.LinkNote);
            return;
        }
        var installed = File.Exists(Path.Combine(cfg.GameDir(before), before.Exe));
        // Without an installed game file, a signed-out user is sent to login and a user without
        // the game to the account page, before any network call.
        if (account == null && !installed)
        { SetState(State.LoginNeeded, "Zaloguj się kontem TALVELIO, żeby pobrać grę."); return; }
        if (account != null && !HasAccess && !installed)
        { SetState(State.NoAccess, "Tej gry nie ma na Twoim koncie. Wpisz klucz testów w profilu na talvelio.example/konto i odśwież."); return; }
        SetState(State.Checking, full ? "Sprawdzanie wszystkich plików gry…" : "Sprawdzanie aktualizacji…");
        try
        {
            var m = before.IsWeb
                ? await Updater.FetchWebManifest(http, before.WebManifest, cts.Token)
                : await Updater.FetchManifest(http, before.UpdateBase, cfg.Channel(before), cts.Token);
            if (serial != checkSerial) return;
            manifest = m;
            NotesText.Text = m.Notes;
            if (full) Bar.Visibility = Visibility.Visible;
            var progress = new Progress<Progress>(ShowProgress);
            // The plan is built on the thread pool because it reads the install folder; progress
            // is reported only for a full check.
            var p = await Task.Run(() => Updater.MakePlan(m, cfg.GameDir(before), full, full ? progress : null));
            if (serial != checkSerial) return;
            plan = p;
            ShowChannel();
            var current = Updater.ReadState(GameDir);
            // A channel switch with identical files still counts, because the stored channel
            // differs from the manifest's.
            bool updateAvailable = p.Download.Count > 0 || p.Remove.Count > 0
                || current.Version != m.Version || current.Channel != m.Channel;
            // An update that cannot be downloaded leaves an installed game playable as Ready;
            // without the game file the state is LoginNeeded.
            if (updateAvailable && (account == null || !HasAccess))
            {
                SetState(installed ? State.Ready : State.LoginNeeded,
                    account == null
                        ? $"Jest nowa wersja {m.Version}. Zaloguj się, żeby ją pobrać; możesz też zagrać w obecną."
                        : $"Jest nowa wersja {m.Version}, ale gry nie ma na koncie. Możesz zagrać w obecną.");
                return;
            }
            // No game file with files to fetch means a first install rather than an update.
            if (!File.Exists(GameExe) && p.Download.Count > 0)
                SetState(State.NotInstalled, $"{before.Name} {m.Version} — do pobrania {Mb(p.DownloadBytes)}.");
            else if (updateAvailable)
                SetState(State.UpdateAvailable, p.Download.Count > 0
                    ? $"Nowa wersja {m.Version} — do pobrania {Mb(p.DownloadBytes)} ({p.Download.Count} plików)."
                    : $"Wersja {m.Version} — porządkowanie plików.");
            else
                SetState(State.Ready, "Gra jest aktualna (wersja " + m.Version + ").");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException)
        {
            if (serial != checkSerial) return;
            manifest = null;
            SetState(State.Offline, File.Exists(GameExe)
                ? "Brak połączenia z serwerem aktualizacji. Możesz zagrać w zainstalowaną wersję."
                : "Brak połączenia z talvelio.example. Sprawdź internet i spróbuj ponownie.");
        }
    }

    /// <summary>
    /// Progress&lt;T&gt; is created on the UI thread, so this runs there. The bar gets the fraction
    /// Done/Total, or 0 when Total is 0; any stage other than the two named ones shows the verify
    /// text.
    /// </summary>
    private void ShowProgress(Progress p)
    {
        Bar.Visibility = Visibility.Visible;
        Bar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
        StatusText.Text = p.Stage switch
        {
            "pobieranie" => $"Pobieranie: {Mb(p.Done)} z {Mb(p.Total)} · {Mb((long)p.BytesPerSecond)}/s",
            "instalacja" => $"Instalacja plików: {p.Done} z {p.Total}",
            _ => "Sprawdzanie plików: " + Mb(p.Done) + " z " + Mb(p.Total)
        };
    }

    /// <summary>
    /// Below 1 GiB the value is shown in MB with one decimal, else in GB with two. Example:
    /// 5,242,880 bytes gives 5.0 MB and 1,610,612,736 bytes gives 1.50 GB.
    /// </summary>
    private static string Mb(long b) => b < 1024.0 * 1024 * 1024
        ? $"{b / 1024.0 / 1024.0:0.0} MB"
        : $"{b / 1024.0 / 1024.0 / 1024.0:0.00} GB";

    private async void MainClick(object sender, RoutedEventArgs e)
    {
        // Checking, Busy and Running match no case, so a click in those states does nothing.
        switch (state)
        {
            case State.LoginNeeded: AccountClick(sender, e); return;
            case State.NoAccess: Open($"{Server.Site}/konto/"); return;
            case State.External: Open(game.Site); return;
            case State.NotInstalled:
            case State.UpdateAvailable: await InstallAsync(); return;
            case State.Ready: Launch(); return;
            case State.Offline:
                if (File.Exists(GameExe)) Launch(); else await CheckAsync(false);
                return;
        }
    }

    private async Task InstallAsync()
    {
        // Returns quietly when no check has finished for the selected game.
        if (manifest == null || plan == null) return;
        SetState(State.Busy, "Przygotowanie pobierania…");
        Bar.Visibility = Visibility.Visible;
        try
        {
            // A web game fetches each file from its WebFiles address and needs no token.
            await Updater.Apply(http, game.UpdateBase, manifest, plan, GameDir,
                new Progress<Progress>(ShowProgress), cts.Token, game.IsWeb ? null : cfg.Token,
                game.IsWeb ? (RemoteFile f) => Updater.WebFileUrl(game.WebFiles, f) : null);
            // A fresh quick check sets the real state; the success text replaces its status only
            // when that check ends in Ready.
            await CheckAsync(false);
            if (state == State.Ready) StatusText.Text = $"Gotowe. {game.Name} {manifest.Version} jest zainstalowany.";
        }
        catch (Exception ex)
        {
            // On failure the state is chosen by whether the game file exists; both states lead
            // back to InstallAsync with the same manifest and plan.
            SetState(File.Exists(GameExe) ? State.UpdateAvailable : State.NotInstalled,
                "Pobieranie przerwane: " + ex.Message + " Kliknij, aby wznowić.");
        }
    }

    private void Launch()
    {
        // The file is checked again because it may have been removed since the last check.
        if (!File.Exists(GameExe))
        {
            SetState(State.NotInstalled, "Nie znaleziono pliku gry. Pobierz ją ponownie.");
            return;
        }
        // A web game runs in the launcher's own window instead of a process.
        if (game.IsWeb)
        {
            var w = new WebGameWindow(game, GameDir, cfg.WebFullscreen);
            w.Show();
            // Closing the launcher here also cancels the shared token through OnClosed.
            if (cfg.CloseOnLaunch)
            {
                Close();
                return;
            }
            SetState(State.Running, "Gra działa. Launcher wróci po jej zamknięciu.");
            WindowState = WindowState.Minimized;
            w.Closed += (_, _) =>
            {
                WindowState = WindowState.Normal;
                Activate();
                SetState(State.Ready, "Gra zamknięta. Do zobaczenia.");
            };
            return;
        }
        // UseShellExecute must be false for the Environment entries to reach the game; every
        // variable name starts with the entry's EnvPrefix.
        var psi = new ProcessStartInfo(GameExe) { WorkingDirectory = GameDir, UseShellExecute = false };
        psi.Environment[game.EnvPrefix + "_LAUNCHER"] = App.Version;
        psi.Environment[game.EnvPrefix + "_CHANNEL"] = cfg.Channel(game);
        // Account data is passed only when a token is stored; the nick comes from the account's
        // entry for this game, else the saved nick.
        if (!string.IsNullOrEmpty(cfg.Token))
            psi.Environment[game.EnvPrefix + "_ACCOUNT"] = JsonSerializer.Serialize(new
            {
                email = cfg.Email,
                nick = account?.Games.FirstOrDefault(o => o.Game == game.Id)?.Nick ?? cfg.Nick,
                token = cfg.Token,
                api = Server.Site
            });
        try
        {
            var proc = Process.Start(psi);
            if (cfg.CloseOnLaunch)
            {
                Close();
                return;
            }
            SetState(State.Running, "Gra działa. Launcher wróci po jej zamknięciu.");
            WindowState = WindowState.Minimized;
            // Exited is raised off the UI thread, so the window is restored and the state set
            // through the dispatcher.
            proc.Exited += (_, _) => Dispatcher.Invoke(() =>
            {
                WindowState = WindowState.Normal;
                Activate();
                SetState(State.Ready, proc.ExitCode == 0
                    ? "Gra zamknięta. Do zobaczenia na polu bitwy."
                    : $"Gra zakończyła się z kodem {proc.ExitCode}. Jeśli to się powtarza, użyj Ustawienia › Napraw pliki.");
            });
            // Turned on only once the handler is attached, so a game that ends at once is not missed.
            proc.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            // A start failure leaves the state Ready so the user can try again.
            SetState(State.Ready, "Nie udało się uruchomić gry: " + ex.Message);
        }
    }

    /// <summary>
    /// Link entries get an empty list without a request; results for a game no longer selected are
    /// dropped, and at most four items are shown.
    /// </summary>
    private async Task LoadNewsAsync(GameEntry g)
    {
        var items = g.Kind == "link" ? [] : await Server.FetchNews(http, g, cts.Token);
        if (!ReferenceEquals(g, game)) return;
        NewsList.ItemsSource = items.Take(4).ToList();
        NewsEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task CheckLauncherAsync()
    {
        launcherRelease = await Server.FetchLauncherRelease(http, cts.Token);
        // The bar appears only for a strictly newer version; a null release leaves it as it was.
        if (launcherRelease != null && Server.IsNewer(launcherRelease.Version, App.Version))
        {
            LauncherUpdateText.Text = "Nowa wersja launchera " + launcherRelease.Version
                + ". " + launcherRelease.Notes;
            LauncherUpdateBar.Visibility = Visibility.Visible;
        }
    }

    private async void SelfUpdateClick(object sender, RoutedEventArgs e)
    {
        if (launcherRelease == null) return;
        LauncherUpdateText.Text = "Pobieranie nowego launchera…";
        try
        {
            // The window's own shutdown runs only after SelfUpdate returns; a failure keeps the
            // launcher open with the error text.
            await Server.SelfUpdate(http, launcherRelease, cts.Token);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            LauncherUpdateText.Text = "Aktualizacja launchera nie powiodła się: " + ex.Message;
        }
    }

    private async Task RestoreAccountAsync()
    {
        // With no stored token the panel is drawn signed out without a request.
        if (string.IsNullOrEmpty(cfg.Token)) { ShowAccount(); return; }
        account = await Server.Me(http, cfg.Token, cts.Token);
        // A token the server does not accept is cleared and saved, so later starts do not send it
        // again; otherwise the stored nick is refreshed.
        if (account == null)
        {
            cfg.Token = "";
            cfg.Save();
        }
        else
        {
            cfg.Nick = account.Nick;
            cfg.Save();
        }
        ShowAccount();
    }

    /// <summary>
    /// Also redraws the library, whose texts depend on the account.
    /// </summary>
    private void ShowAccount()
    {
        AccountText.Text = account == null ? "Nie zalogowano" : account.Nick + "\n" + account.Email;
        AccountButton.Content = account == null ? "ZALOGUJ SIĘ" : "WYLOGUJ";
        DrawLibrary();
    }

    private async void AccountClick(object sender, RoutedEventArgs e)
    {
        // Logging out clears token and nick but keeps the email, which LoginEmail is filled with
        // next time.
        if (account != null)
        {
            account = null;
            cfg.Token = "";
            cfg.Nick = "";
            cfg.Save();
            ShowAccount();
            if (state is not (State.Busy or State.Running)) await CheckAsync(false);
            return;
        }
        LoginEmail.Text = cfg.Email;
        LoginError.Text = "";
        LoginPanel.Visibility = Visibility.Visible;
        (string.IsNullOrEmpty(cfg.Email) ? (UIElement)LoginEmail : LoginPassword).Focus();
    }

    private async void LoginSubmit(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole request so a second Enter or click cannot send another login.
        LoginButton.IsEnabled = false;
        LoginError.Text = "";
        try
        {
            account = await Server.Login(http, LoginEmail.Text.Trim(), LoginPassword.Password, cts.Token);
            cfg.Email = account.Email;
            cfg.Nick = account.Nick;
            cfg.Token = account.Token;
            cfg.Save();
            // The password is cleared only after a successful login; after an error it stays for
            // another try.
            LoginPassword.Clear();
            LoginPanel.Visibility = Visibility.Collapsed;
            ShowAccount();
            if (state is not (State.Busy or State.Running)) await CheckAsync(false);
        }
        catch (Exception ex)
        {
            // Connection failures get a fixed text; any other error shows its own message.
            LoginError.Text = ex is HttpRequestException ? "Brak połączenia z talvelio.example." : ex.Message;
        }
        finally { LoginButton.IsEnabled = true; }
    }

    private void LoginKey(object sender, KeyEventArgs e)
    {
        // Enter reuses the submit handler, which disables the button while it runs.
        if (e.Key == Key.Enter) LoginSubmit(sender, e);
    }

    private void LoginCancel(object sender, RoutedEventArgs e) => LoginPanel.Visibility = Visibility.Collapsed;

    private void RegisterClick(object sender, RoutedEventArgs e) => Open($"{Server.Site}/konto/");
    private void ProfileClick(object sender, RoutedEventArgs e) => Open($"{Server.Site}/konto/");

    protected override async void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // When the window regains focus in LoginNeeded or NoAccess while signed in, the account is
        // fetched again and the game rechecked; a failed fetch keeps the old account.
        if (account != null && state is State.LoginNeeded or State.NoAccess)
        {
            var refreshed = await Server.Me(http, cfg.Token, cts.Token);
            account = refreshed ?? account;
            ShowAccount();
            await CheckAsync(false);
        }
    }

    /// <summary>
    /// Every opening fills the panel from the current config and install state.
    /// </summary>
    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        SettingsTitle.Text = "USTAWIENIA · " + game.Name;
        (cfg.Channel(game) == "testy" ? ChTest : ChStable).IsChecked = true;
        FolderText.Text = GameDir;
        CloseOnLaunch.IsChecked = cfg.CloseOnLaunch;
        var installed = Updater.ReadState(GameDir);
        SettingsInfo.Text = $"Launcher {App.Version} · gra: {(installed.Version == "" ? "nie zainstalowana" : installed.Version + " (" + installed.Channel + ")")} · serwer: {game.UpdateBase}";
        SettingsPanel.Visibility = Visibility.Visible;
    }

    private void SettingsDone(object sender, RoutedEventArgs e) => SettingsPanel.Visibility = Visibility.Collapsed;

    private async void ChannelChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes made while the panel is hidden, such as the one SettingsClick makes when
        // filling it.
        if (SettingsPanel.Visibility != Visibility.Visible) return;
        var ch = ChTest.IsChecked == true ? "testy" : "stabilna";
        // Clicking the channel already saved changes nothing.
        if (ch == cfg.Channel(game)) return;
        cfg.Channels[game.Id] = ch;
        cfg.Save();
        ShowChannel();
        // During an install, a move or a game the channel is only saved, as a check now would end
        // the Busy or Running state; the check that ends an install or a move picks it up.
        if (state is not (State.Busy or State.Running)) await CheckAsync(false);
    }

    private void CloseOnLaunchClick(object sender, RoutedEventArgs e)
    {
        cfg.CloseOnLaunch = CloseOnLaunch.IsChecked == true;
        cfg.Save();
    }

    private void OpenFolderClick(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer opens even before an install.
        Directory.CreateDirectory(GameDir);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + GameDir + "\"") { UseShellExecute = true });
    }

    private async void RepairClick(object sender, RoutedEventArgs e)
    {
        if (state is State.Busy or State.Running) return;
        SettingsPanel.Visibility = Visibility.Collapsed;
        // A full check compares every file; any difference then ends in UpdateAvailable, and the
        // install fetches it.
        await CheckAsync(true);
    }

    private async void MoveFolderClick(object sender, RoutedEventArgs e)
    {
        if (state is State.Busy or State.Running) return;
        var dlg = new OpenFolderDialog { Title = "Wybierz folder, w którym ma leżeć gra (powstanie w nim folder " + game.Folder + ")" };
        if (dlg.ShowDialog(this) != true) return;
        var target = Path.Combine(dlg.FolderName, game.Folder);
        var source = GameDir;
        // The paths are compared case-insensitively after normalising, so moving into the same
        // folder, or into one inside it (which the delete below would take with it), does nothing.
        if (Path.GetFullPath(target + "\\").StartsWith(Path.GetFullPath(source + "\\"),
                StringComparison.OrdinalIgnoreCase)) return;
        SettingsPanel.Visibility = Visibility.Collapsed;
        SetState(State.Busy, "Przenoszenie gry do " + target + "…");
        try
        {
            // Files are copied before the new path is saved, and the old folder deleted only
            // after, so a failed copy keeps the old path while a failed delete leaves the new one
            // recorded.
            if (Directory.Exists(source))
                await Task.Run(() => CopyDir(source, target));
            cfg.GameDirs[game.Id] = target;
            cfg.Save();
            if (Directory.Exists(source))
                await Task.Run(() => Directory.Delete(source, true));
            ShowChannel();
            await CheckAsync(false);
        }
        catch (Exception ex)
        {
            SetState(State.Ready, "Nie udało się przenieść gry: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies files only, so empty subfolders are not recreated; existing files in the target are
    /// overwritten and each copy keeps its source's last write time.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var src in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(to, Path.GetRelativePath(from, src));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
            File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
        }
    }

    private void TitleDrag(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles maximised; a single press drags the borderless window.
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else DragMove();
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private void SiteClick(object sender, RoutedEventArgs e) => Open(game.Site);
    private void DiscordClick(object sender, RoutedEventArgs e) => Open(Server.Discord);

    /// <summary>
    /// A click on the dimmed backdrop closes both panels.
    /// </summary>
    private void OverlayClick(object sender, MouseButtonEventArgs e)
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Marks clicks inside a panel as handled so they do not reach OverlayClick and close it.
    /// </summary>
    private void StopClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private static void Open(string url)
    {
        // Any failure to open the address is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelled before the base call so work still running stops as the window closes.
        cts.Cancel();
        base.OnClosed(e);
    }
}

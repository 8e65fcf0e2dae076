/*
 * Each test starts the stub server through TestSite, which points TALVELIO_SITE and XDG_DATA_HOME
 * at that server and at a fresh temp folder for the whole process, and then drives Games, Server,
 * Updater and Config the way the launcher's window does. Each test covers one job: refreshing and
 * caching the game list, signing in, installing channels, quick and full checks, web games, news,
 * launcher self-update, background images and settings.
 */
using System.Text.Json;
using Xunit;

namespace CyroRex.Tests;

/// <summary>One test a job of the launcher, through the calls the window and App's test modes make.</summary>
public class JobTests
{
    /// <summary>
    /// The ids in the order the sample data's game list gives them; the test expects this order
    /// both after a refresh and after reading the cache back.
    /// </summary>
    static readonly string[] SampleIds = ["ixvevik", "exortum", "budbox3d"];

    [Fact]
    public async Task Game_list_is_refreshed_from_the_server_cached_and_read_back()
    {
        await using var a = await TestSite.StartAsync();
        // The test expects true on the first refresh and false when the same server returns the
        // same list again.
        Assert.True(await Games.RefreshAsync(a.Http, default));
        Assert.Equal(SampleIds, Games.All.Select(g => g.Id));
        Assert.Equal("Ixvevik.cmd", Games.All[0].Exe);
        Assert.False(await Games.RefreshAsync(a.Http, default));

        // Starting a second site repoints TALVELIO_SITE and XDG_DATA_HOME at it, so this refresh
        // is cached in b's folder and a's cache keeps the three games.
        await using var b = await TestSite.StartAsync(TestSite.Data(("launcher/gry.json",
            """{"gry":[{"id":"ixvevik","name":"IXVEVIK","folder":"Ixvevik","exe":"Ixvevik.cmd"}]}""")));
        Assert.True(await Games.RefreshAsync(b.Http, default));
        Assert.Single(Games.All);

        // Back to the first settings folder: its cache holds what the first refresh stored.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", a.Dir);
        Games.LoadCached();
        Assert.Equal(SampleIds, Games.All.Select(g => g.Id));
    }

    [Fact]
    public async Task Sign_in_gives_a_token_that_Me_accepts_and_a_wrong_password_the_servers_message()
    {
        await using var site = await TestSite.StartAsync();
        // The email and password match an account in the sample konta.json, which also supplies
        // the nick and the order of the owned games.
        var account = await site.LoginAsync();
        Assert.Equal("Gracz", account.Nick);
        Assert.Equal(["ixvevik", "budbox3d"], account.Games.Select(g => g.Game));

        // Me sends the token as a Bearer header; the stub finds it in the tokens it issued at
        // login, while an unknown token gets a 401 that Me turns into null.
        var me = await Server.Me(site.Http, account.Token, default);
        Assert.Equal(TestSite.Email, me!.Email);
        Assert.Contains("full", me.Games[0].Kinds);
        Assert.Null(await Server.Me(site.Http, "obcy-token", default));

        // The stub answers a wrong password with 401 and a JSON error, and Login is expected to
        // throw with that exact text as its message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Server.Login(site.Http, TestSite.Email, "zle", default));
        Assert.Equal("Nieprawidłowy e-mail lub hasło.", ex.Message);
    }

    [Fact]
    public async Task A_channel_installs_and_a_smaller_one_removes_only_the_recorded_files()
    {
        await using var site = await TestSite.StartAsync();
        var token = (await site.LoginAsync()).Token;
        // The game folder lies under the test's temp folder, so DisposeAsync deletes it with
        // everything the install wrote.
        var dir = site.GameFolder("Ixvevik");

        var m = await site.InstallAsync("testy", dir, token);
        Assert.True(File.Exists(Path.Combine(dir, "dane", "drony.txt")));
        // A full check right after installing finds nothing to download and nothing to remove.
        var after = Updater.MakePlan(m, dir, true);
        Assert.Empty(after.Download);
        Assert.Empty(after.Remove);

        // No manifest lists this file, so switching channels must keep it: only files recorded by
        // the earlier install are removed.
        File.WriteAllText(Path.Combine(dir, "zapis.sav"), "gracza");
        // The stable channel has no drony.txt, so switching to it deletes that file; the unit text
        // and version 0.9.0 come from the stable manifest and the state Apply writes.
        var stable = await site.InstallAsync("stabilna", dir, token);
        Assert.False(File.Exists(Path.Combine(dir, "dane", "drony.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "zapis.sav")));
        Assert.Equal("piechota 40\nczolgi 12\n", File.ReadAllText(Path.Combine(dir, "dane", "jednostki.txt")));
        Assert.Equal("0.9.0", Updater.ReadState(dir).Version);
        Assert.Empty(Updater.MakePlan(stable, dir, true).Download);
    }

    [Fact]
    public async Task A_full_check_finds_a_damaged_file_that_the_quick_check_trusts()
    {
        await using var site = await TestSite.StartAsync();
        var dir = site.GameFolder("Ixvevik");
        var m = await site.InstallAsync("stabilna", dir, (await site.LoginAsync()).Token);

        // Same size and time, other bytes.
        var file = Path.Combine(dir, "dane", "mapy.txt");
        // The time is saved and restored, and the new text has the same length, so only the bytes
        // differ.
        var time = File.GetLastWriteTimeUtc(file);
        File.WriteAllText(file, new string('x', (int)new FileInfo(file).Length));
        File.SetLastWriteTimeUtc(file, time);

        // The quick check (false) is expected to miss the change, while the full check (true)
        // reports exactly the damaged file.
        Assert.Empty(Updater.MakePlan(m, dir, false).Download);
        Assert.Equal("dane/mapy.txt", Assert.Single(Updater.MakePlan(m, dir, true).Download).Path);
    }

    [Fact]
    public async Task A_web_game_installs_from_its_own_manifest_without_a_token()
    {
        await using var site = await TestSite.StartAsync();
        // The stub's middleware guards only paths containing /aktualizacje/pliki/, so these web
        // game files are served without a token.
        var files = site.Url + "/budbox3d/";
        var dir = site.GameFolder("BudBox3D");

        var m = await Updater.FetchWebManifest(site.Http, files + "app-manifest.json", default);
        var plan = Updater.MakePlan(m!, dir, false);
        // Apply gets an empty update base and no token; the final delegate maps each manifest
        // entry to its URL under the files address.
        await Updater.Apply(site.Http, "", m!, plan, dir, null, default, null, f => Updater.WebFileUrl(files, f));

        Assert.Equal("0.3.0", m!.Version);
        Assert.True(File.Exists(Path.Combine(dir, "index.html")));
        // The manifest is also stored in the game folder, identical to the server's copy.
        Assert.Equal(File.ReadAllText(Path.Combine(TestSite.SampleData, "budbox3d", "app-manifest.json")),
            File.ReadAllText(Path.Combine(dir, Updater.WebManifestFile)));
        var after = Updater.MakePlan(m, dir, true);
        Assert.Empty(after.Download);
        Assert.Empty(after.Remove);
    }

    [Fact]
    public async Task News_come_from_the_games_update_base_or_its_own_news_address()
    {
        await using var site = await TestSite.StartAsync();
        // The built-in ixvevik entry's news come from its update base, while the web entry names
        // its own news address.
        var fromBase = await Server.FetchNews(site.Http, Games.BuiltIn.First(g => g.Id == "ixvevik"), default);
        Assert.Equal("Drony na kanale testów", fromBase[0].Title);

        var web = new GameEntry { Id = "budbox3d", NewsUrl = site.Url + "/budbox3d/newsy.json" };
        Assert.Equal("BudBox 3D w launcherze", Assert.Single(await Server.FetchNews(site.Http, web, default)).Title);

        // A game with no news source gives an empty list, not an exception.
        Assert.Empty(await Server.FetchNews(site.Http, new GameEntry { Id = "brak" }, default));
    }

    [Fact]
    public async Task A_newer_launcher_is_offered_and_a_file_with_a_wrong_checksum_is_refused()
    {
        // The announced checksum does not match the file's content, so SelfUpdate must throw and
        // leave no ".nowy" file beside the process.
        await using var site = await TestSite.StartAsync(TestSite.Data(
            ("launcher/launcher.json", """{"wersja":"99.0.0","plik":"CyroRex.exe","h":"00","opis":"Nowy"}"""),
            ("launcher/CyroRex.exe", "nowy launcher")));
        var rel = await Server.FetchLauncherRelease(site.Http, default);
        // IsNewer compares by number, so 99.0.0 beats the test assembly's version.
        Assert.True(Server.IsNewer(rel!.Version, App.Version));

        await Assert.ThrowsAsync<InvalidDataException>(() => Server.SelfUpdate(site.Http, rel, default));
        Assert.False(File.Exists(Environment.ProcessPath + ".nowy"));
    }

    [Fact]
    public async Task A_background_is_downloaded_once_and_then_served_from_the_cache()
    {
        // The test gets its own copy of the data so it can delete the source image without
        // touching the shared sample folder.
        var data = TestSite.Data();
        await using var site = await TestSite.StartAsync(data);
        var url = site.Url + "/launcher/tla/ixvevik.jpg";

        var file = await Games.BackgroundFileAsync(site.Http, url, default);
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "launcher", "tla", "ixvevik.jpg")), File.ReadAllBytes(file!));

        File.Delete(Path.Combine(data, "launcher", "tla", "ixvevik.jpg"));
        // With the source gone, the same path comes back, so the second call is answered from the
        // cache; a missing image gives null.
        Assert.Equal(file, await Games.BackgroundFileAsync(site.Http, url, default));
        Assert.Null(await Games.BackgroundFileAsync(site.Http, site.Url + "/launcher/tla/brak.jpg", default));
    }

    [Fact]
    public async Task Settings_are_saved_and_loaded_with_the_games_folder_and_channel()
    {
        await using var site = await TestSite.StartAsync();
        var ixvevik = Games.BuiltIn[0];
        var budbox = Games.BuiltIn[2];
        new Config
        {
            Selected = "budbox3d",
            Channels = { ["ixvevik"] = "testy", ["budbox3d"] = "beta" },
            GameDirs = { ["ixvevik"] = site.GameFolder("Ixvevik"), ["budbox3d"] = " " },
            WebFullscreen = false,
        }.Save();

        var cfg = Config.Load();
        Assert.Equal("budbox3d", cfg.Selected);
        Assert.False(cfg.WebFullscreen);
        Assert.Equal("testy", cfg.Channel(ixvevik));
        Assert.Equal("stabilna", cfg.Channel(budbox));
        Assert.Equal(site.GameFolder("Ixvevik"), cfg.GameDir(ixvevik));
        Assert.Equal(Path.Combine(site.Dir, "Talvelio", "Gry", "BudBox3D"), cfg.GameDir(budbox));

        // A corrupt settings file doesn't make Load throw; it gives defaults with ixvevik
        // selected.
        File.WriteAllText(Path.Combine(Config.Folder, "ustawienia.json"), "{zepsute");
        Assert.Equal("ixvevik", Config.Load().Selected);
    }
}

/*
 * These tests check the rules the jobs rely on: which game-list entries Parse keeps, which
 * relative paths count as safe, which manifests are refused, how Apply reacts to a refused
 * download and to a hash shared by several files, and how versions compare. The manifest and Apply
 * tests run against the stub server, with a counting handler that records the request paths.
 */
using Xunit;

namespace CyroRex.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Wraps the given entries in the {"gry":[…]} envelope and passes through a null from Parse, so
    /// each case is just a comma-joined list of entries.
    /// </summary>
    static List<string>? Ids(string games) => Games.Parse("{\"gry\":[" + games + "]}")?.Select(g => g.Id).ToList();

    const string Native = """{"id":"a","name":"A","folder":"A","exe":"a.exe"}""";

    [Fact]
    public void Parse_keeps_only_complete_known_entries_for_this_launcher()
    {
        // Entry b has no name, c has the unknown kind mod, and d has no exe, so each is dropped
        // and a stays; a link entry is kept with only an id and a name.
        Assert.Equal(["a"], Ids(Native + """,{"id":"b","folder":"B","exe":"b.exe"}"""));
        Assert.Equal(["a"], Ids(Native + """,{"id":"c","name":"C","kind":"mod"}"""));
        Assert.Equal(["a"], Ids(Native + """,{"id":"d","name":"D","folder":"D"}"""));
        Assert.Equal(["a", "l"], Ids(Native + """,{"id":"l","name":"L","kind":"link"}"""));

        // An https files address keeps the web entry, but an http one makes Parse return null for
        // the whole list rather than drop one entry.
        const string web = """{"id":"w","name":"W","kind":"web","folder":"W","host":"w.example","manifest":"https://s/m.json","files":"{0}"}""";
        Assert.Equal(["w"], Ids(web.Replace("{0}", "https://s/")));
        Assert.Null(Ids(web.Replace("{0}", "http://s/")));

        // An entry whose minLauncher is above this launcher's version is hidden, while 0.1.0 is
        // low enough to keep.
        Assert.Equal(["a"], Ids(Native + """,{"id":"n","name":"N","kind":"link","minLauncher":"99.0.0"}"""));
        Assert.Equal(["a", "o"], Ids(Native + """,{"id":"o","name":"O","kind":"link","minLauncher":"0.1.0"}"""));

        // For a duplicate id the first entry wins, so the name stays A.
        var twice = Games.Parse("{\"gry\":[" + Native + """,{"id":"a","name":"Druga","kind":"link"}]}""");
        Assert.Equal("A", Assert.Single(twice!).Name);

        // Empty text, truncated JSON and a literal null all give null.
        Assert.Null(Ids(""));
        Assert.Null(Games.Parse("{\"gry\":"));
        Assert.Null(Games.Parse("null"));
    }

    [Fact]
    public void SafePath_accepts_only_relative_paths_inside_the_game_folder()
    {
        // Only the first path passes; empty, absolute, parent steps with either separator, empty
        // segments and a trailing slash are all refused.
        Assert.True(Updater.SafePath("dane/mapy.txt"));
        Assert.False(Updater.SafePath(""));
        Assert.False(Updater.SafePath("/etc/passwd"));
        Assert.False(Updater.SafePath("dane/../../x"));
        Assert.False(Updater.SafePath("dane\\..\\..\\x"));
        Assert.False(Updater.SafePath("dane//x"));
        Assert.False(Updater.SafePath("dane/"));
    }

    [Fact]
    public async Task Manifests_that_cannot_be_installed_safely_are_refused()
    {
        // Builds a one-file manifest; good is 64 hex characters, while the bad cases cover a
        // missing or empty file map, a parent step, reserved names, a hash that is too short and
        // 'g' characters, which are not hex.
        static string Files(string name, string hash) => "{\"files\":{\"" + name + "\":{\"s\":1,\"h\":\"" + hash + "\"}}}";
        var good = new string('a', 64);
        string[] bad =
        [
            """{"game":"1"}""",
            """{"files":{}}""",
            Files("../x", good),
            Files("app-manifest.json", good),
            Files(".launcher.json", good),
            Files(".pobieranie/x", good),
            Files("x", "abc"),
            Files("x", new string('g', 64)),
        ];
        // A channel manifest whose only hash is not hex, served at zle/kanaly/stabilna.json, so
        // FetchManifest with base zle/ must refuse it too.
        const string channel = """{"pliki":[{"p":"x","s":1,"h":"gggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggg"}]}""";
        await using var site = await TestSite.StartAsync(TestSite.Data(
            [.. bad.Select((m, i) => ($"zle/{i}.json", m)), ("zle/kanaly/stabilna.json", channel)]));
        for (var i = 0; i < bad.Length; i++)
            await Assert.ThrowsAsync<InvalidDataException>(
                () => Updater.FetchWebManifest(site.Http, $"{site.Url}/zle/{i}.json", default));
        await Assert.ThrowsAsync<InvalidDataException>(
            () => Updater.FetchManifest(site.Http, site.Url + "/zle/", "stabilna", default));
    }

    [Fact]
    public async Task Apply_fails_at_once_when_the_server_refuses_the_files()
    {
        await using var site = await TestSite.StartAsync();
        var counting = new Counting();
        using var http = new HttpClient(counting);
        var game = Games.BuiltIn[0];
        // Fetching the manifest needs no token, but Apply gets none either, so the stub refuses
        // the /pliki/ download with 403.
        var m = await Updater.FetchManifest(http, game.UpdateBase, "stabilna", default);
        var dir = site.GameFolder("Ixvevik");

        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => Updater.Apply(http, game.UpdateBase, m, Updater.MakePlan(m, dir, false), dir, null, default));
        // The test expects a single /pliki/ request before the error, and no state file is
        // written.
        Assert.Single(counting.Urls, u => u.Contains("/pliki/"));
        Assert.False(File.Exists(Path.Combine(dir, Updater.StateFile)));
    }

    [Fact]
    public async Task Apply_downloads_a_hash_shared_by_several_files_once()
    {
        // Two paths with the same size and hash, so the plan counts 32 bytes, not 64, and Apply
        // fetches one /pliki/ file and fills both paths.
        const string manifest = """
            {"kanal":"stabilna","wersja":"1","pliki":[
              {"p":"a/mapy.txt","s":32,"h":"b12862002aaa3d119e1968c28609cacf530af8e0b88a33cc2d038600ef0917bb"},
              {"p":"b/mapy.txt","s":32,"h":"b12862002aaa3d119e1968c28609cacf530af8e0b88a33cc2d038600ef0917bb"}]}
            """;
        await using var site = await TestSite.StartAsync(TestSite.Data(("ixvevik/aktualizacje/kanaly/stabilna.json", manifest)));
        var counting = new Counting();
        using var http = new HttpClient(counting);
        var game = Games.BuiltIn[0];
        var m = await Updater.FetchManifest(http, game.UpdateBase, "stabilna", default);
        var dir = site.GameFolder("Ixvevik");
        var plan = Updater.MakePlan(m, dir, false);
        Assert.Equal(32, plan.DownloadBytes);

        await Updater.Apply(http, game.UpdateBase, m, plan, dir, null, default, (await site.LoginAsync()).Token);
        Assert.Single(counting.Urls, u => u.Contains("/pliki/"));
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "a", "mapy.txt")), File.ReadAllText(Path.Combine(dir, "b", "mapy.txt")));
    }

    [Fact]
    public void IsNewer_compares_dotted_versions_by_number()
    {
        // Compared by number, 10 beats 9; equal versions and a version that isn't numeric are
        // never newer.
        Assert.True(Server.IsNewer("1.10.0", "1.9.0"));
        Assert.False(Server.IsNewer("1.9.0", "1.9.0"));
        Assert.False(Server.IsNewer("1.8.9", "1.9.0"));
        Assert.False(Server.IsNewer("nowa", "1.9.0"));
    }
}

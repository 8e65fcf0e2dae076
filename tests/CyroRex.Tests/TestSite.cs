using Microsoft.AspNetCore.Builder;

// Each test sets TALVELIO_SITE and the settings folder for the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyroRex.Tests;

/// <summary>
/// The stubs/ server started in this process on 127.0.0.1 with a free port, and a fresh folder
/// that holds the settings (Config.Folder) and the test's game folders.
/// </summary>
sealed class TestSite : IAsyncDisposable
{
    public const string Email = "gracz@example.com", Password = "haslo123";
    public static string SampleData => Path.Combine(AppContext.BaseDirectory, "data");

    private readonly WebApplication host;
    public string Url { get; }
    public string Dir { get; }
    public HttpClient Http { get; } = Updater.NewClient();

    private TestSite(WebApplication host, string dir)
    {
        this.host = host;
        Url = host.Urls.First();
        Dir = dir;
    }

    public static async Task<TestSite> StartAsync(string? data = null)
    {
        var host = Stubs.Site.Build(data ?? SampleData,
            ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await host.StartAsync();
        var site = new TestSite(host, Directory.CreateTempSubdirectory("cyrorex-").FullName);
        Environment.SetEnvironmentVariable("TALVELIO_SITE", site.Url);
        // Config.Folder lies under the local application data folder, which is XDG_DATA_HOME here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", site.Dir);
        return site;
    }

    /// <summary>A data folder of the test's own: the sample data with these files added or replaced.</summary>
    public static string Data(params (string Path, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("cyrorex-data-").FullName;
        foreach (var f in Directory.GetFiles(SampleData, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(dir, Path.GetRelativePath(SampleData, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        return dir;
    }

    public string GameFolder(string name) => Path.Combine(Dir, "gry", name);

    public async Task<Server.Account> LoginAsync() => await Server.Login(Http, Email, Password, default);

    /// <summary>Installs a channel of ixvevik the way the main window does, with the account's token.</summary>
    public async Task<Manifest> InstallAsync(string channel, string dir, string token)
    {
        var game = Games.BuiltIn.First(g => g.Id == "ixvevik");
        var m = await Updater.FetchManifest(Http, game.UpdateBase, channel, default);
        await Updater.Apply(Http, game.UpdateBase, m, Updater.MakePlan(m, dir, false), dir, null, default, token);
        return m;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await host.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}

/// <summary>Counts the requests a client sends.</summary>
sealed class Counting() : DelegatingHandler(new HttpClientHandler())
{
    public List<string> Urls { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Urls) Urls.Add(request.RequestUri!.AbsolutePath);
        return base.SendAsync(request, ct);
    }
}

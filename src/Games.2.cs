using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyroRex;

/// <summary>Jedna gra z katalogu gry.json.</summary>
public sealed class GameEntry
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("eyebrow")] public string Eyebrow { get; init; } = "";
    [JsonPropertyName("subtitle")] public string Subtitle { get; init; } = "";
    [JsonPropertyName("about")] public string About { get; init; } = "";
    [JsonPropertyName("folder")] public string Folder { get; init; } = "";
    [JsonPropertyName("exe")] public string Exe { get; init; } = "";
    [JsonPropertyName("kind")] public string Kind { get; init; } = "talvelio";
    [JsonPropertyName("site")] public string Site { get; init; } = "";
    [JsonPropertyName("linkLabel")] public string LinkLabel { get; init; } = "";
    [JsonPropertyName("linkStatus")] public string LinkStatus { get; init; } = "";
    [JsonPropertyName("linkNote")] public string LinkNote { get; init; } = "";
    [JsonPropertyName("background")] public string Background { get; init; } = "";
    [JsonPropertyName("minLauncher")] public string MinLauncher { get; init; } = "";

    /// <summary>Bazowy URL manifestów i plików do pobrania.</summary>
    public string UpdateBase => Server.Site + "/" + Id + "/aktualizacje/";

    /// <summary>Prefiks zmiennych środowiskowych gry (id wielkimi literami).</summary>
    public string EnvPrefix => Id.ToUpperInvariant();
}

public sealed class GameCatalog
{
    [JsonPropertyName("wersja")] public int Version { get; set; }
    [JsonPropertyName("gry")] public List<GameEntry> Games { get; set; } = new();
}

/// <summary>
/// Gry widoczne w launcherze: lista z serwera (gry.json),
/// cache lokalny w %LocalAppData%\Rattalion\Launcher\gry.json i wbudowane minimum.
/// Lista odświeża się z sieci sama a po cichu, z kontrolą wersji (minLauncher),
/// a tła pobierają się raz do cache.
/// </summary>
public static class Games
{
    /// <summary>Minimum wbudowane — launcher ma zawsze przynajmniej jedną działającą grę.</summary>
    public static readonly List<GameEntry> BuiltIn = new()
    {
        new GameEntry {
            Id = "ixvevik", Name = "IXVEVIK",
            Eyebrow = "STRATEGIA CZASU RZECZYWISTEGO · CLOSE BETA",
            Subtitle = "WOJNA O NOCTARĘ",
            About = "Cztery frakcje, setki jednostek, mury, lotnictwo i drony. Graj " +
                    "potyczki z komputerem albo razem z sojusznikiem AI.",
            Folder = "Ixvevik", Exe = "Ixvevik.exe", Site = "https://talvelio.example/ixvevik/",
            Background = "pack://application:,,,/Assets/tlo-jednostki.png",
        },
        new GameEntry {
            Id = "exortum", Name = "EXORTUM",
            Eyebrow = "GRA 3D · ZAMKNIĘTE TESTY", Subtitle = "NEW ORDER",
            About = "Ewakuacja ze skażonej strefy: zombie, frakcje i trzy drogi wyjścia. " +
                    "Na razie Exortum ma własny launcher z kontem gry; wkrótce trafi tutaj.",
            Folder = "Exortum", Exe = "exortum.exe", Kind = "link", Site = "https://exortum.example",
            LinkLabel = "STRONA EXORTUM", LinkStatus = "własny launcher",
            LinkNote = "Exortum ma na razie własny launcher i konto gry. Pobierzesz go ze strony gry.",
            Background = "pack://application:,,,/Assets/tlo-exortum.jpg",
        },
        new GameEntry {
            Id = "budbox3d", Name = "BUDBOX 3D",
            Eyebrow = "SYMULATOR UPRAWY · GRA W PRZEGLĄDARCE",
            Subtitle = "GROW · BREED · WIN",
            About = "Własny growroom w 3D: wybierasz nasiona i odmiany, ustawiasz lampy, " +
                    "podlewasz, przycinasz i krzyżujesz rośliny, a zbiory suszysz i sprzedajesz. " +
                    "Gra działa w przeglądarce, zapis zostaje na Twoim komputerze.",
            Folder = "BudBox3D", Kind = "link", Site = "https://talvelio.example/budbox3d/",
            LinkLabel = "GRAJ W PRZEGLĄDARCE", LinkStatus = "w przeglądarce",
            LinkNote = "BudBox działa w przeglądarce. Kliknij, żeby otworzyć grę na talvelio.example.",
            Background = "pack://application:,,,/Assets/tlo-budbox.jpg",
        },
    };

    /// <summary>Aktualny katalog; zastępowany z cache a potem z sieci.</summary>
    public static List<GameEntry> All { get; private set; } = BuiltIn;

    static string CachePath => Path.Combine(Config.Folder, "gry.json");
    static string BackgroundCache => Path.Combine(Config.Folder, "tla");

    /// <summary>Wczytuje ostatni znany katalog z pliku; przy pustym cache zostaje minimum.</summary>
    public static void LoadCached()
    {
        try
        {
            if (File.Exists(CachePath) && Parse(File.ReadAllText(CachePath)) is { } l) All = l;
        }
        catch { }
    }

    /// <summary>Odświeża katalog z sieci. Cicho zostawia stary katalog przy każdym błędzie.
    /// Zwraca true, gdy katalog się zmienił.</summary>
    public static async Task<bool> RefreshAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The refresh is meant to be quiet, so it gives up after four seconds and keeps the
            // current list instead of delaying the launcher.
            cts.CancelAfter(TimeSpan.FromSeconds(4));
            // The tick count in the query string makes each request a distinct URL, so an
            // intermediate cache cannot return a stale catalogue.
            string json = await http.GetStringAsync(Server.LauncherBase + "gry.json?t=" + DateTime.UtcNow.Ticks, cts.Token);
            var l = Parse(json);
            // A download that parses to nothing usable is neither cached nor applied, so a bad
            // server file never replaces a working list.
            if (l is null) return false;
            Directory.CreateDirectory(Config.Folder);
            // Writing to a side file and then moving it over the cache means a crash mid-write
            // leaves the previous cache intact.
            string draft = CachePath + ".nowy";
            File.WriteAllText(draft, json);
            File.Move(draft, CachePath, true);
            // Comparison is by serialized JSON, so any field difference, including order of games,
            // counts as a change.
            bool changed = !Same(l, All);
            All = l;
            return changed;
        }
        catch { return false; }
    }

    /// <summary>Czyta katalog gier z tekstu JSON: tylko wpisy z id i nazwą, kind talvelio|link,
    /// dla talvelio z folderem i exe, i tylko te, których minLauncher nie jest nowszy od tego launchera.
    /// Zwraca null dla błędnego JSON albo pustej listy.</summary>
    public static List<GameEntry>? Parse(string json)
    {
        try
        {
            // Deserializing a JSON null gives null and is rejected here like invalid JSON.
            return JsonSerializer.Deserialize<GameCatalog>(json)?.Games is { } raw
                ? raw.Where(g => g is not null && !string.IsNullOrWhiteSpace(g.Id) && !string.IsNullOrWhiteSpace(g.Name))
                     .Where(g => g.Kind is "talvelio" or "link")
                     .Where(g => g.Kind != "talvelio" || (!string.IsNullOrWhiteSpace(g.Folder) && !string.IsNullOrWhiteSpace(g.Exe)))
                     .Where(g => string.IsNullOrWhiteSpace(g.MinLauncher) || !Server.IsNewer(g.MinLauncher, App.Version))
                     .GroupBy(g => g.Id).Select(x => x.First()).ToList() is { Count: > 0 } ok ? ok : null
                : null;
        }
        catch { return null; }
    }

    static bool Same(List<GameEntry> a, List<GameEntry> b) =>
        JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    /// <summary>Lokalny plik tła gry (pobierany raz do cache); null gdy nie ma go ani na dysku, ani w sieci.</summary>
    public static async Task<string?> BackgroundFileAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            // The file name is the first 16 hex digits of the URL's SHA-256 plus the URL's
            // extension, so the same URL always maps to the same cached file and a new URL gets a
            // new one.
            string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 16).ToLowerInvariant()
                          + Path.GetExtension(new Uri(url).AbsolutePath);
            string file = Path.Combine(BackgroundCache, name);
            // A cached background is never re-downloaded; changing an image requires a new URL.
            if (File.Exists(file)) return file;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            byte[] bin = await http.GetByteArrayAsync(url, cts.Token);
            Directory.CreateDirectory(BackgroundCache);
            // Writing to a side file first keeps a half-downloaded image from being taken as a
            // finished cache hit by the existence check.
            await File.WriteAllBytesAsync(file + ".nowy", bin, ct);
            File.Move(file + ".nowy", file, true);
            return file;
        }
        catch { return null; }
    }
}

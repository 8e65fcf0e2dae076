/*
 * Keeps the list of games the launcher shows, starting from a built-in list. A catalog read from a
 * local cache or fetched from the server can replace it. LoadCached and RefreshAsync both pass the
 * catalog through Parse, which keeps entries complete for their kind and supported by this
 * launcher version. Only a non-empty result replaces All. BackgroundFileAsync downloads background
 * images into a disk cache named after their URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CyroRex;

/// <summary>
/// One catalog entry read under the JSON names in its attributes. Kind picks "talvelio", "link" or
/// "web", and decides which other fields Parse requires.
/// </summary>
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
    // Od której wersji launchera ta gra działa: starszy pomija ją w gry.json.
    [JsonPropertyName("minLauncher")] public string MinLauncher { get; init; } = "";
    [JsonPropertyName("manifest")] public string WebManifest { get; init; } = "";
    [JsonPropertyName("files")] public string WebFiles { get; init; } = "";
    [JsonPropertyName("host")] public string WebHost { get; init; } = "";
    [JsonPropertyName("news")] public string NewsUrl { get; init; } = "";

    public bool IsWeb => Kind == "web";
    /// <summary>
    /// Built from Server.Site and the id; for site S and id "x" it is S/x/aktualizacje/, ending in
    /// a slash.
    /// </summary>
    public string UpdateBase => $"{Server.Site}/{Id}/aktualizacje/";
    /// <summary>
    /// Upper-cased with the invariant culture, so the result does not depend on the system locale.
    /// </summary>
    public string EnvPrefix => Id.ToUpperInvariant();
}

public sealed class GameCatalog
{
    [JsonPropertyName("wersja")] public int Version { get; set; }
    [JsonPropertyName("gry")] public List<GameEntry> Games { get; set; } = [];
}

public static class Games
{
    static string CachePath => Path.Combine(Config.Folder, "gry.json");
    static string BackgroundCache => Path.Combine(Config.Folder, "tla");

    /// <summary>Wczytuje listę gier zapisaną przy ostatnim odświeżeniu.</summary>
    public static void LoadCached()
    {
        try
        {
            // A missing, unreadable or invalid cache leaves All unchanged, normally still the
            // built-in list.
            if (File.Exists(CachePath))
            {
                var list = Parse(File.ReadAllText(CachePath));
                if (list is not null) All = list;
            }
        }
        catch { }
    }

    /// <summary>Pobiera gry.json z serwera i zapisuje poprawną listę na dysku.
    /// Zwraca czy lista gier się zmieniła.</summary>
    public static async Task<bool> RefreshAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linked to the caller's token with its own 4-second limit, so either one can cancel.
            // The cancellation exception then becomes a false result.
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            // The ticks value makes each request URL different, so HTTP caches cannot serve an
            // older catalog.
            var json = await http.GetStringAsync(Server.LauncherBase + "gry.json?t=" + DateTime.UtcNow.Ticks, timeout.Token);
            var list = Parse(json);
            // A catalog that fails Parse is neither saved nor applied.
            if (list is null) return false;
            Directory.CreateDirectory(Config.Folder);
            var tmp = CachePath + ".nowy";
            // Writing to a .nowy file and then moving it over the cache keeps an interrupted write
            // from damaging the previous cache.
            File.WriteAllText(tmp, json);
            File.Move(tmp, CachePath, true);
            // Compared before All is replaced, so the result tells whether the new list differs
            // from the one in use.
            var changed = !Same(list, All);
            All = list;
            return changed;
        }
        catch
        {
            return false;
        }
    }

    public static List<GameEntry>? Parse(string json)
    {
        try
        {
            var catalog = JsonSerializer.Deserialize<GameCatalog>(json);
            // Entries need an id, a name and a known kind. "talvelio" also needs Folder and Exe.
            // "web" needs Folder, https manifest and file URLs, and a host. Entries whose
            // MinLauncher Server.IsNewer reports as newer than App.Version are dropped. For a
            // repeated id only the first entry is kept.
            var list = catalog?.Games?
                .Where(g => g is not null && !string.IsNullOrWhiteSpace(g.Id) && !string.IsNullOrWhiteSpace(g.Name))
                .Where(g => g.Kind is "talvelio" or "link" or "web")
                .Where(g => g.Kind != "talvelio" || !string.IsNullOrWhiteSpace(g.Folder) && !string.IsNullOrWhiteSpace(g.Exe))
                .Where(g => g.Kind != "web" || !string.IsNullOrWhiteSpace(g.Folder)
                                              && g.WebManifest.StartsWith("https://")
                                              && g.WebFiles.StartsWith("https://")
                                              && !string.IsNullOrWhiteSpace(g.WebHost))
                .Where(g => string.IsNullOrWhiteSpace(g.MinLauncher)
                            || !Server.IsNewer(g.MinLauncher, App.Version))
                .GroupBy(g => g.Id).Select(g => g.First()).ToList();
            // An empty result becomes null, so callers can never replace All with an empty list.
            return list is { Count: > 0 } ? list : null;
        }
        catch
        {
            // Malformed JSON, or any exception during filtering, also gives null.
            return null;
        }
    }

    /// <summary>
    /// Compares the serialized JSON of both lists, so a change to any field, or a change of entry
    /// order, counts as a difference.
    /// </summary>
    static bool Same(List<GameEntry> a, List<GameEntry> b)
        => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    /// <summary>Tło gry pobrane do lokalnej pamięci podręcznej; null przy niepowodzeniu.</summary>
    public static async Task<string?> BackgroundFileAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            // The name is the first 16 hex characters of the URL's SHA-256, lower-cased, plus the
            // extension of the URL path. For example, a path ending in .jpg gives 16 hex
            // characters plus ".jpg", and a query string does not change the extension.
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16].ToLowerInvariant()
                       + Path.GetExtension(new Uri(url).AbsolutePath);
            var file = Path.Combine(BackgroundCache, name);
            // A cached file is returned without asking the server, so a changed image at the same
            // URL is not fetched again.
            if (File.Exists(file))
                return file;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Background downloads get 15 seconds, longer than the 4 seconds given to the catalog.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var bytes = await http.GetByteArrayAsync(url, timeout.Token);
            Directory.CreateDirectory(BackgroundCache);
            await File.WriteAllBytesAsync(file + ".nowy", bytes, ct);
            // Same write-then-move step as the catalog, so a partial download never sits under the
            // final name.
            File.Move(file + ".nowy", file, true);
            return file;
        }
        catch
        {
            // Any failure, such as a relative URL, a timeout or a write error, gives null.
            return null;
        }
    }

    // Wbudowana lista gier, gdy nie ma zapisanej.
    public static readonly List<GameEntry> BuiltIn =
    [
        new()
        {
            Id = "ixvevik",
            Name = "IXVEVIK",
            Eyebrow = "STRATEGIA CZASU RZECZYWISTEGO · CLOSE BETA",
            Subtitle = "WOJNA O NOCTARĘ",
            About =
                "Cztery frakcje, setki jednostek, mury, lotnictwo i drony. Graj potyczki z komputerem albo razem z sojusznikiem AI.",
            Folder = "Ixvevik",
            Exe = "Ixvevik.exe",
            Site = "https://talvelio.dev/ixvevik/",
            Background = "pack://application:,,,/Assets/tlo-jednostki.png",
        },
        new()
        {
            Id = "exortum",
            Name = "EXORTUM",
            Eyebrow = "GRA 3D · ZAMKNIĘTE TESTY",
            Subtitle = "NEW ORDER",
            About =
                "Ewakuacja ze skażonej strefy: zombie, frakcje i trzy drogi wyjścia. Na razie Exortum ma własny launcher z kontem gry; wkrótce trafi tutaj.",
            Folder = "Exortum",
            Exe = "exortum.exe",
            Kind = "link",
            Site = "https://exortum.example",
            LinkLabel = "STRONA EXORTUM",
            LinkStatus = "własny launcher",
            LinkNote = "Exortum ma na razie własny launcher i konto gry. Pobierzesz go ze strony gry.",
            Background = "pack://application:,,,/Assets/tlo-exortum.jpg",
        },
        new()
        {
            Id = "budbox3d",
            Name = "BUDBOX 3D",
            Eyebrow = "SYMULATOR UPRAWY · GRA NA PC",
            Subtitle = "GROW · BREED · WIN",
            About =
                "Własny growroom w 3D: wybierasz nasiona i odmiany, ustawiasz lampy, podlewasz, przycinasz i krzyżujesz rośliny, a zbiory suszysz i sprzedajesz. Launcher pobiera grę na dysk i uruchamia ją we własnym oknie.",
            Folder = "BudBox3D",
            Exe = "index.html",
            Kind = "web",
            Site = "https://talvelio.dev/budbox3d/",
            WebManifest = "https://talvelio.dev/budbox3d/app-manifest.json",
            WebFiles = "https://talvelio.dev/budbox3d/",
            WebHost = "budbox.example",
            NewsUrl = "https://talvelio.dev/budbox3d/pobierz/newsy-launcher.json",
            Background = "pack://application:,,,/Assets/tlo-budbox.jpg",
        },
    ];

    /// <summary>
    /// Starts as BuiltIn. Only this class reassigns it, replacing the whole list after a successful
    /// Parse.
    /// </summary>
    public static List<GameEntry> All { get; private set; } = BuiltIn;
}

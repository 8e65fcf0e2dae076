using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyroRex;

// --- Model danych ------------------------------------------------------------

public class RemoteFile
{
    [JsonPropertyName("path")] public string Path { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("hash")] public string Hash { get; init; } = "";
}

public class Manifest
{
    [JsonPropertyName("wersja")] public int Version { get; init; }
    [JsonPropertyName("kanal")] public string Channel { get; init; } = "";
    [JsonPropertyName("pliki")] public List<RemoteFile> Files { get; init; } = [];
}

public class LocalFile
{
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("mtime")] public long Mtime { get; set; }
    [JsonPropertyName("hash")] public string Hash { get; set; } = "";
}

public class InstallState
{
    /// <summary>Klucze to ścieżki względne (porównywane bez rozróżniania wielkości liter).</summary>
    [JsonPropertyName("pliki")] public Dictionary<string, LocalFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("kanal")] public string Channel { get; set; } = "stable";
    [JsonPropertyName("wersja")] public int Version { get; set; }
}

public record Progress(string Stage, long DoneBytes, long TotalBytes, double SpeedBps)
{
    /// <summary>
    /// Integer math, so 50 of 200 bytes gives 25. A total of zero gives 0 instead of dividing by
    /// zero.
    /// </summary>
    public int Percent => TotalBytes > 0 ? (int)Math.Min(100, DoneBytes * 100 / TotalBytes) : 0;
}

public record Plan(List<RemoteFile> Download, List<string> Remove, long DownloadBytes);

// --- Logika aktualizacji ---------------------------------------------------

public static class Updater
{
    public const string StateFile = ".launcher.json";
    public const string TempDir = ".pobieranie";

    public static HttpClient NewClient()
    {
        var http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            // A single file is fetched in one request, so the timeout has to cover a whole large
            // download.
            Timeout = TimeSpan.FromMinutes(30),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("LorlaVo/" + App.Version);
        return http;
    }

    public static async Task<Manifest> FetchManifest(HttpClient http, string baseUrl, string channel, CancellationToken ct)
    {
        // Znacznik czasu w adresie omija cache proxy/CDN.
        var manifest = JsonSerializer.Deserialize<Manifest>(await http.GetStringAsync($"{baseUrl}kanaly/{channel}.json?t={DateTime.UtcNow.Ticks}", ct))
                       ?? throw new InvalidDataException("Pusty manifest kanału.");
        foreach (var f in manifest.Files)
            if (!SafePath(f.Path))
                throw new InvalidDataException("Niedozwolona ścieżka w manifeście: " + f.Path);
        return manifest;
    }

    /// <summary>
    /// Empty segments are rejected, which covers "a//b" and a trailing separator. ".." segments are
    /// rejected so a path cannot leave the game directory.
    /// </summary>
    public static bool SafePath(string p) =>
        !string.IsNullOrWhiteSpace(p) && !Path.IsPathRooted(p)
        && !p.Split('/', '\\').Any(s => s == ".." || s == "")
        && p.IndexOfAny(Path.GetInvalidPathChars()) < 0;

    public static InstallState ReadState(string dir)
    {
        // A missing or unreadable state gives an empty state. MakePlan then hashes every file of
        // the right size.
        try { return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(Path.Combine(dir, StateFile))) ?? new(); }
        catch { return new();
        }
    }

    private static void WriteState(string dir, InstallState s) =>
        File.WriteAllText(Path.Combine(dir, StateFile), JsonSerializer.Serialize(s, Json));

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string Sha256(string file)
    {
        using var fs = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>Oblicza plan po cichej weryfikacji: które pliki pobrać i co usunąć.</summary>
    public static Plan MakePlan(Manifest m, string dir, bool full, IProgress<Progress>? progress = null)
    {
        InstallState state = ReadState(dir);
        var need = new List<RemoteFile>();
        // The check progress counts manifest bytes, not bytes read, so a file skipped through the
        // saved state still advances the bar.
        long total = m.Files.Sum(f => f.Size), done = 0;
        foreach (var f in m.Files)
        {
            var target = Path.Combine(dir, f.Path);
            var info = new FileInfo(target);
            bool known = false;
            if (info.Exists && info.Length == f.Size)
            {
                long mtime = info.LastWriteTimeUtc.Ticks;
                // Files are trusted without rehashing only when size, write time and hash all
                // match the saved state. The state saved at 222 records the write time after
                // copying, so the next run takes this path. Passing full forces a rehash of every
                // file.
                if (!full && state.Files.TryGetValue(f.Path, out var le)
                    && le.Size == f.Size && le.Mtime == mtime && le.Hash == f.Hash)
                    known = true;                                   // hash z poprzedniej weryfikacji bez ponownego czytania
                else
                    known = Sha256(target) == f.Hash;
            }
            if (!known) need.Add(f);
            done += f.Size;
            progress?.Report(new Progress("sprawdzanie", done, total, 0));
        }

        // Usuwanie plików uprzednio instalowanych, gdy z manifestu zniknęły.
        var keep = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Only paths recorded in the saved state are removed, so files the launcher never
        // installed are left alone.
        var remove = state.Files.Keys.Where(p => !keep.Contains(p)).ToList();

        return new Plan(need, remove, need.GroupBy(f => f.Hash).Sum(g => g.First().Size));   // treść pobierana raz
    }

    /// <summary>Pobiera brakujące pliki, weryfikuje je, składa katalog i aktualizuje stan.</summary>
    public static async Task Apply(HttpClient http, string baseUrl, Manifest m, Plan plan, string dir,
        IProgress<Progress>? progress, CancellationToken ct, string? token = null)
    {
        Directory.CreateDirectory(dir);
        string tmp = Path.Combine(dir, TempDir);
        Directory.CreateDirectory(tmp);

        long done = 0;
        var clock = Stopwatch.StartNew();
        var buffer = new byte[1 << 20];

        // Pliki są zapisywane pod hashem treści: to samo, co leży już w katalogu, nie pobieramy.
        var seen = new HashSet<string>();
        foreach (var f in plan.Download)
        {
            // Content is stored once per hash. This matches MakePlan, where DownloadBytes also
            // counts each hash only once, so done can reach exactly plan.DownloadBytes.
            if (!seen.Add(f.Hash)) continue;                      // ta sama treść pod inną nazwą
            string part = Path.Combine(tmp, f.Hash);
            // A part left by an earlier, interrupted run is reused only if both its size and
            // checksum match.
            if (File.Exists(part) && new FileInfo(part).Length == f.Size && Sha256(part) == f.Hash)
            {
                done += f.Size;
                continue;
            }

            for (int attempt = 1; ; attempt++)
            {
                // Progress bytes counted during a failed attempt are rolled back at 192, so a
                // retry does not push the bar past the real total.
                long before = done;                             // oddajemy pasek przy ponowieniu
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "pliki/" + f.Hash);
                    if (!string.IsNullOrEmpty(token))
                        req.Headers.Authorization = new("Bearer", token);
                    // ResponseHeadersRead streams the body to disk instead of buffering the whole
                    // file in memory.
                    using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

                    if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                        throw new UnauthorizedAccessException("Serwer nie wydał plików gry: zaloguj się kontem TALVELIO, które ma tę grę (klucz w profilu).");

                    resp.EnsureSuccessStatusCode();
                    {
                        await using var src = await resp.Content.ReadAsStreamAsync(ct);
                        await using var dst = File.Create(part);
                        int n;
                        while ((n = await src.ReadAsync(buffer, ct)) > 0)
                        {
                            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                            done += n;
                            progress?.Report(new Progress("pobieranie", done, plan.DownloadBytes,
                                done / Math.Max(0.1, clock.Elapsed.TotalSeconds)));
                        }
                    }
                    if (Sha256(part) != f.Hash)
                        throw new InvalidDataException("Suma kontrolna się nie zgadza: " + f.Path);
                    break;
                }
                catch (Exception e) when (e is not UnauthorizedAccessException && attempt < 4 && !ct.IsCancellationRequested)
                {
                    done = before;
                    await Task.Delay(1000 * attempt, ct);
                }
            }
        }

        // Wszystkie pliki są już skompletowane z hashami: składamy do katalogu gry.
        progress?.Report(new Progress("instalacja", 0, plan.Download.Count, 0));
        int installed = 0;
        foreach (var f in plan.Download)
        {
            string target = Path.Combine(dir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The file is copied rather than moved, because several manifest paths can share one
            // hash and so one part file.
            File.Copy(Path.Combine(tmp, f.Hash), target, overwrite: true);
            progress?.Report(new Progress("instalacja", ++installed, plan.Download.Count, 0));
        }

        // Usuwanie plików uprzednio instalowanych, gdy z manifestu zniknęły.
        foreach (var p in plan.Remove)
        {
            // The state file is read from disk and could hold any path, so every path is checked
            // again before it is deleted.
            if (!SafePath(p)) continue;
            string target = Path.Combine(dir, p);
            try { if (File.Exists(target)) File.Delete(target); } catch { /* plik zajęty — zostanie następnym razem */ }
        }

        // Zapis stanu.
        var state = new InstallState { Channel = m.Channel, Version = m.Version };
        foreach (var f in m.Files)
        {
            var info = new FileInfo(Path.Combine(dir, f.Path));
            state.Files[f.Path] = new LocalFile { Size = info.Length, Mtime = info.LastWriteTimeUtc.Ticks, Hash = f.Hash };
        }
        // The state is written only after install and removal, so an interrupted run leaves the
        // old state and the next run rechecks.
        WriteState(dir, state);

        // The temp directory goes last, after the state is saved. If it cannot be removed, its
        // parts are reused by checksum next time.
        try { Directory.Delete(tmp, recursive: true); } catch { /* pozostanie do następnego razu */ }
    }
}

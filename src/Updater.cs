/*
 * Keeps a local game folder in step with a remote manifest. A manifest is fetched in one of two
 * formats and has every path and hash checked. MakePlan then compares it with the disk and the
 * saved install state to decide what to download and what to remove, and Apply downloads, verifies
 * and installs that plan. The state file and the temp folder tie these steps together: MakePlan
 * trusts a recorded size, mtime and hash only when all three still match, and Apply rewrites that
 * record after installing.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace CyroRex;

/// <summary>Pobiera i zakłada klienta gry na dysk gracza.</summary>
public static class Updater
{
    /// <summary>
    /// Every request goes through this client, which accepts any supported compressed encoding and
    /// has a long timeout so that large files can finish.
    /// </summary>
    public static HttpClient NewClient()
    {
        var h = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All });
        h.Timeout = TimeSpan.FromMinutes(30);
        h.DefaultRequestHeaders.UserAgent.ParseAdd("LorlaVo/" + App.Version);
        return h;
    }

    public static async Task<Manifest> FetchManifest(HttpClient http, string baseUrl, string channel, CancellationToken ct)
    {
        // The tick count makes each URL distinct, so a cache cannot hand back an older manifest.
        var url = $"{baseUrl}kanaly/{channel}.json?t={DateTime.UtcNow.Ticks}";
        var json = await http.GetStringAsync(url, ct);
        var m = JsonSerializer.Deserialize<Manifest>(json) ?? throw new InvalidDataException("Pusty manifest kanału.");
        // Every entry is checked before the manifest is returned, so one bad path or hash rejects
        // the whole manifest before it can reach Path.Combine or the temp folder.
        foreach (var f in m.Files)
        {
            if (!SafePath(f.Path)) throw new InvalidDataException("Niedozwolona ścieżka w manifeście: " + f.Path);
            if (!IsHash(f.Hash)) throw new InvalidDataException("Zła suma pliku: " + f.Path);
        }
        return m;
    }

    public const string StateFile = ".launcher.json";
    public const string TempDir = ".pobieranie";
    public const string WebManifestFile = "app-manifest.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Only relative paths with no ".." and no empty segment pass, on either separator. For
    /// example, "gfx/../x", "/x" and "a//b" give false, while "gfx/x.png" gives true.
    /// </summary>
    public static bool SafePath(string p) =>
        !string.IsNullOrWhiteSpace(p)
        && !Path.IsPathRooted(p)
        && !p.Split('/', '\\').Any(s => s == ".." || s == "")
        && p.IndexOfAny(Path.GetInvalidPathChars()) < 0;

    // The hash names the file in the download folder, so it must be 64 hex digits and nothing else.
    private static bool IsHash(string? h) => h?.Length == 64 && h.All(Uri.IsHexDigit);

    /// <summary>
    /// Any failure, such as a missing file or bad JSON, yields an empty state, and MakePlan then
    /// hashes every existing file instead of taking its fast path.
    /// </summary>
    public static InstallState ReadState(string dir)
    {
        try { return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(Path.Combine(dir, StateFile))) ?? new(); }
        catch { return new(); }
    }

    private static void WriteState(string dir, InstallState s) =>
        File.WriteAllText(Path.Combine(dir, StateFile), JsonSerializer.Serialize(s, Json));

    /// <summary>Manifest gry w formacie aplikacji (mapa plików z rozmiarem i sumą SHA-256).</summary>
    public static async Task<Manifest?> FetchWebManifest(HttpClient http, string url, CancellationToken ct)
    {
        // The separator depends on whether the URL already has a query, and the tick value keeps
        // each request apart from cached ones.
        var raw = await http.GetStringAsync(url + (url.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, ct);
        using var doc = JsonDocument.Parse(raw);
        if (!doc.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Manifest gry bez listy plików.");
        // The game value is preferred for Version, and build, whatever its JSON kind, fills
        // Version only when game is missing or empty. Build always fills Date.
        var game = doc.RootElement.TryGetProperty("game", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() : "";
        var build = doc.RootElement.TryGetProperty("build", out var b) ? b.ToString() : "";
        var m = new Manifest
        {
            Channel = "stabilna",
            Version = string.IsNullOrEmpty(game) ? build : game,
            Date = build,
            Exe = "index.html",
            Raw = raw,
        };
        foreach (var f in files.EnumerateObject())
        {
            // Besides SafePath, the names of the launcher's own state file, stored manifest and
            // temp folder are refused, so no download can overwrite them.
            if (!SafePath(f.Name) || f.Name.Equals(WebManifestFile, StringComparison.OrdinalIgnoreCase) || f.Name.Equals(StateFile, StringComparison.OrdinalIgnoreCase) || f.Name.StartsWith(TempDir + "/"))
                throw new InvalidDataException("Niedozwolona ścieżka w manifeście: " + f.Name);
            // Each entry must carry "h" and "s", and GetProperty throws when either is missing.
            var h = f.Value.GetProperty("h").GetString() ?? "";
            // The hash must be 64 hex digits. It is lowercased to match Sha256's output.
            if (!IsHash(h)) throw new InvalidDataException("Zła suma pliku: " + f.Name);
            m.Files.Add(new RemoteFile { Path = f.Name, Size = f.Value.GetProperty("s").GetInt64(), Hash = h.ToLowerInvariant() });
        }
        if (m.Files.Count == 0) throw new InvalidDataException("Pusty manifest gry.");
        return m;
    }

    /// <summary>
    /// Each segment is escaped on its own, so slashes stay separators. For "a b/c.js" whose hash
    /// starts "0123456789ab", the result is base/a%20b/c.js?h=0123456789ab, which gives each
    /// content version its own URL.
    /// </summary>
    public static string WebFileUrl(string filesBase, RemoteFile f)
        => filesBase.TrimEnd('/') + "/" + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString)) + "?h=" + f.Hash[..12];

    public static void WriteWebManifest(string dir, Manifest m)
    {
        // A null manifest, or one with no raw text, writes nothing.
        if (string.IsNullOrEmpty(m?.Raw)) return;
        var p = Path.Combine(dir, WebManifestFile);
        // The text goes to a side file first and replaces the old manifest only once it is fully
        // written.
        File.WriteAllText(p + ".nowy", m.Raw);
        File.Move(p + ".nowy", p, true);
    }

    public static string Sha256(string file)
    {
        using var fs = File.OpenRead(file);
        // The result is lowercase hex, the form in which manifest hashes are compared.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>Co trzeba pobrać, żeby mieć wersję z manifestu. Pliki nieznane z ostatniej instalacji
    /// (albo wszystkie przy pełnym sprawdzaniu) są sumowane, dlatego podczas sprawdzania leci raport postępu.</summary>
    public static Plan MakePlan(Manifest m, string dir, bool full, IProgress<Progress>? progress = null)
    {
        var state = ReadState(dir);
        var download = new List<RemoteFile>();
        // Progress is reported in bytes after each file, whether it was hashed or not.
        long total = m.Files.Sum(f => f.Size), scanned = 0;
        foreach (var f in m.Files)
        {
            var local = Path.Combine(dir, f.Path);
            var fi = new FileInfo(local);
            var ok = false;
            // A missing file, or one of the wrong size, is queued without hashing.
            if (fi.Exists && fi.Length == f.Size)
            {
                // szybka ścieżka: plik tej wersji, nietknięty od ostatniej instalacji
                var mtime = fi.LastWriteTimeUtc.Ticks;
                // A full check skips the recorded state and always hashes.
                if (!full && state.Files.TryGetValue(f.Path, out var known)
                    && known.Size == f.Size && known.Mtime == mtime && known.Hash == f.Hash)
                    ok = true;
                else
                    ok = Sha256(local) == f.Hash;
            }
            if (!ok) download.Add(f);
            scanned += f.Size;
            progress?.Report(new Progress("sprawdzanie", scanned, total, 0));
        }
        var keep = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Only paths recorded by the last install can be removed, so files added by hand are never
        // listed. Paths are compared without regard to case.
        var remove = state.Files.Keys.Where(p => !keep.Contains(p)).ToList();
        // Each distinct hash is counted once, because Apply downloads each hash once. Two 100-byte
        // files with the same hash add 100.
        return new Plan(download, remove, download.GroupBy(f => f.Hash).Sum(g => g.First().Size));
    }

    /// <summary>Pobiera brakujące pliki (po sumie, więc jednakowe pliki pobiera tylko raz),
    /// sprawdza je, zastępuje stare, usuwa zbędne i zapisuje stan.</summary>
    public static async Task Apply(HttpClient http, string baseUrl, Manifest m, Plan plan, string dir,
        IProgress<Progress>? progress, CancellationToken ct, string? token = null, Func<RemoteFile, string>? fileUrl = null)
    {
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, TempDir);
        Directory.CreateDirectory(tmp);

        long done = 0;
        var clock = Stopwatch.StartNew();
        var unique = plan.Download.GroupBy(f => f.Hash).Select(g => g.First()).ToList();
        // Six downloads run at once only when a per-file URL builder is given; otherwise they run
        // one at a time.
        int threads = fileUrl != null ? 6 : 1;
        await Parallel.ForEachAsync(unique, new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct }, async (f, ct) =>
        {
            // Naming the temp file by its hash lets a later run find and reuse it.
            var part = Path.Combine(tmp, f.Hash);
            // plik pobrany w całości przy wcześniejszej, przerwanej próbie nie jest pobierany ponownie
            if (File.Exists(part) && new FileInfo(part).Length == f.Size && Sha256(part) == f.Hash) { Interlocked.Add(ref done, f.Size); return; }
            var buf = new byte[256 * 1024];
            for (int attempt = 1; ; attempt++)
            {
                // Counts this attempt's bytes so that a retry can take them back out of the shared
                // total.
                long mine = 0;
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, fileUrl != null ? fileUrl(f) : baseUrl + "pliki/" + f.Hash);
                    if (!string.IsNullOrEmpty(token))
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    // Auth failures become UnauthorizedAccessException, which the retry filter
                    // never catches, so they stop at once.
                    if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                        throw new UnauthorizedAccessException("Serwer nie wydał plików gry: zaloguj się kontem TALVELIO, które ma tę grę (klucz w profilu).");
                    resp.EnsureSuccessStatusCode();
                    await using (var src = await resp.Content.ReadAsStreamAsync(ct))
                    await using (var dst = File.Create(part))
                        for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
                        {
                            await dst.WriteAsync(buf.AsMemory(0, n), ct); mine += n;
                            var cur = Interlocked.Add(ref done, n);
                            // Speed is bytes per second since the start. The Math.Max floor stops
                            // the first reading from dividing by zero; for example, 5,000,000
                            // bytes after 2 s reports 2,500,000.
                            progress?.Report(new Progress("pobieranie", cur, plan.DownloadBytes, cur / Math.Max(0.1, clock.Elapsed.TotalSeconds)));
                        }
                    // A checksum mismatch is retried like a network error.
                    if (Sha256(part) != f.Hash) throw new InvalidDataException("Suma kontrolna się nie zgadza: " + f.Path);
                    return;
                }
                catch (Exception ex) when (!(ex is UnauthorizedAccessException) && attempt < 4 && !ct.IsCancellationRequested)
                {
                    Interlocked.Add(ref done, -mine);   // plik pobierany ponownie od zera: cofamy licznik
                    // Waits grow 1, 2 and 3 seconds. A fourth failure or a cancellation propagates
                    // out of ForEachAsync, so nothing below runs and the old version stays in
                    // place.
                    await Task.Delay(1000 * attempt, ct);
                }
            }
        });

        // zastępowanie i usuwanie dopiero po pobraniu wszystkiego: do tego czasu stara wersja zostaje nietknięta
        progress?.Report(new Progress("instalacja", 0, plan.Download.Count, 0));
        int k = 0;
        // Copies go per manifest path, so several paths sharing a hash are all filled from one
        // temp file.
        foreach (var f in plan.Download)
        {
            var local = Path.Combine(dir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            File.Copy(Path.Combine(tmp, f.Hash), local, true);
            progress?.Report(new Progress("instalacja", ++k, plan.Download.Count, 0));
        }

        // Errors while deleting are ignored, so a locked file stays on disk without failing the
        // install.
        foreach (var p in plan.Remove)
            if (SafePath(p))
            {
                var path = Path.Combine(dir, p);
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }

        // The state is built from the disk after copying, so the recorded mtimes are the new ones
        // and the next MakePlan can take its fast path.
        var state = new InstallState { Channel = m.Channel, Version = m.Version };
        foreach (var f in m.Files)
        {
            var fi = new FileInfo(Path.Combine(dir, f.Path));
            state.Files[f.Path] = new LocalFile { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Hash = f.Hash };
        }
        WriteState(dir, state); WriteWebManifest(dir, m);
        // If this delete fails, complete temp files stay behind and the next Apply reuses them
        // instead of downloading again.
        try { Directory.Delete(tmp, true); } catch { }
    }
}

/*
 * Handles every HTTP exchange with the game site: news and launcher-release lookups, swapping the
 * launcher for a newer one, and logging in or restoring a session as an Account with its owned
 * games. Base addresses are recomputed from environment variables on each access. The fetch and Me
 * calls turn any failure into an empty list or null, while Login and SelfUpdate throw. SelfUpdate
 * leaves a renamed old executable that CleanupOldLauncher deletes on a later start.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyroRex;

/// <summary>
/// Jedyne miejsce, gdzie launcher wie, z jakim serwerem rozmawia.
/// Adresy można nadpisać zmiennymi środowiskowymi.
/// </summary>
public static class Server
{
    // Adres widoczny dla użytkowników na froncie.
    public const string Discord = "https://discord.com/users/000000000000000000";

    /// <summary>
    /// Any trailing slashes are trimmed, so appending paths such as "/api/login" yields exactly one
    /// slash.
    /// </summary>
    public static string Site => (Environment.GetEnvironmentVariable("TALVELIO_SITE") ?? "https://games.example").TrimEnd('/');
    public static string LauncherBase => (Environment.GetEnvironmentVariable("LORLAVO_URL") ?? (Site + "/launcher/")).TrimEnd('/') + "/";

    /// <summary>
    /// Pobiera newsy gry: z jej adresu newsów, a bez niego newsy.json z serwera gry.
    /// Brak pliku, zła odpowiedź albo brak sieci zwróci pustą listę (nie wyjątek).
    /// </summary>
    public static async Task<List<NewsItem>> FetchNews(HttpClient http, GameEntry game, CancellationToken ct)
    {
        try
        {
            // UpdateBase is concatenated without a separator, so it must already end with a slash.
            var url = string.IsNullOrEmpty(game.NewsUrl) ? game.UpdateBase + "newsy.json" : game.NewsUrl;
            // The Ticks query value makes every URL unique, which sidesteps HTTP caches; a JSON
            // body of null becomes an empty list.
            return await http.GetFromJsonAsync<List<NewsItem>>(url + "?t=" + DateTime.UtcNow.Ticks, ct) ?? new();
        }
        catch
        {
            // The bare catch also swallows cancellation, so a cancelled request returns an empty
            // list instead of throwing.
            return new();
        }
    }

    public static async Task<LauncherRelease?> FetchLauncherRelease(HttpClient http, CancellationToken ct)
    {
        try
        {
            // Same cache-busting suffix; a missing file, bad JSON, network error or cancellation
            // all end in null.
            return await http.GetFromJsonAsync<LauncherRelease?>(LauncherBase + "launcher.json?t=" + DateTime.UtcNow.Ticks, ct);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Porównuje wersje w stylu 1.1.4.</summary>
    public static bool IsNewer(string remote, string local) =>
        Version.TryParse(remote, out var r) && Version.TryParse(local, out var l) && r > l;

    /// <summary>
    /// Pobiera nowy launcher, sprawdza sumę po pobraniu i odpala go natychmiast.
    /// Na Windowsie bieżącego exe nie da się nadpisać; najpierw zmieniamy jego nazwę
    /// na .stary, a CleanupOldLauncher usuwa go przy następnym starcie.
    /// </summary>
    public static async Task SelfUpdate(HttpClient http, LauncherRelease rel, CancellationToken ct)
    {
        // Throws when the runtime cannot report the executable's path.
        var exePath = Environment.ProcessPath ?? throw new InvalidOperationException("Nie znam ścieżki launchera.");
        var fresh = exePath + ".nowy";
        var old = exePath + ".stary";

        byte[] data = await http.GetByteArrayAsync(LauncherBase + rel.File, ct);
        if (Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() != rel.Hash)
            throw new InvalidDataException("Suma kontrolna nowego launchera się nie zgadza.");

        // The download goes to a side file first, so the running executable is touched only after
        // the checksum has passed.
        await File.WriteAllBytesAsync(fresh, data, ct);
        // A leftover file from an earlier update would make the following Move throw.
        if (File.Exists(old)) File.Delete(old);
        File.Move(exePath, old);
        File.Move(fresh, exePath);
        // The new launcher is started but this process is not ended here.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = false });
    }

    public static void CleanupOldLauncher()
    {
        // Failures are ignored, and the next call simply tries again.
        try { if (Environment.ProcessPath is { } p && File.Exists(p + ".stary")) File.Delete(p + ".stary"); }
        catch { }
    }
    /// <summary>
    /// A missing or non-array "games" yields an empty list. Each element must have "game", or
    /// GetProperty throws; null kinds become "", and Nick is set only when it is a JSON string.
    /// </summary>
    private static List<OwnedGame> GamesOf(JsonElement user)
    {
        var list = new List<OwnedGame>();
        if (!user.TryGetProperty("games", out var g) || g.ValueKind != JsonValueKind.Array) return list;
        foreach (var x in g.EnumerateArray())
        {
            var kinds = new List<string>();
            if (x.TryGetProperty("kinds", out var k))
                foreach (var t in k.EnumerateArray()) kinds.Add(t.GetString() ?? "");
            list.Add(new OwnedGame(
                x.GetProperty("game").GetString() ?? "",
                kinds,
                x.TryGetProperty("nick", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null));
        }
        return list;
    }

    public static async Task<Account> Login(HttpClient http, string email, string password, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Site + "/api/login")
        {
            Content = JsonContent.Create(new { email, password })
        };
        req.Headers.Add("Origin", Site);
        using var resp = await http.SendAsync(req, ct);
        // The body is parsed before the status check so the server's "error" text can be used as
        // the exception message; a non-JSON body throws here instead.
        var body = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(body.TryGetProperty("error", out var e) ? e.GetString() : "Logowanie nie powiodło się.");

        var token = body.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
        // Without a token in the body, the token comes from the session cookie; 11 is the length
        // of "rt_session=", so "rt_session=abc; Path=/" gives "abc".
        if (token == "" && resp.Headers.TryGetValues("Set-Cookie", out var cookies))
            foreach (var c in cookies)
            {
                var x = c.IndexOf("rt_session=", StringComparison.Ordinal);
                if (x >= 0) { token = c[(x + 11)..].Split(';')[0]; break; }
            }

        // A successful response without "user" throws KeyNotFoundException.
        var u = body.GetProperty("user");
        return new Account(u.GetProperty("email").GetString() ?? email,
                           u.GetProperty("nick").GetString() ?? "",
                           token, GamesOf(u));
    }

    public static async Task<Account?> Me(HttpClient http, string token, CancellationToken ct)
    {
        // An empty token returns null without any request.
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Site + "/api/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var u = (await resp.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("user");
            return new Account(u.GetProperty("email").GetString() ?? "",
                               u.GetProperty("nick").GetString() ?? "",
                               token, GamesOf(u));
        }
        catch { return null; }
    }

    public sealed record OwnedGame(string Game, List<string> Kinds, string? Nick);
    public sealed record Account(string Email, string Nick, string Token, List<OwnedGame> Games);
}

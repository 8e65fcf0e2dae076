// Stand-in for the launcher's web server (TALVELIO_SITE), not the real one: it serves the files
// of a data folder as they lie, signs players in from the folder's konta.json and gives a game's
// pliki/ only to a token of an account that owns the game.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

namespace CyroRex.Stubs;

public static class Site
{
    // Konta: [{"password": …, "user": {"email", "nick", "games": [{"game", "kinds", "nick"}]}}].
    public const string Accounts = "konta.json";

    public sealed record LoginRequest(string? Email, string? Password);

    public static WebApplication Build(string data, string[] args)
    {
        data = Path.GetFullPath(data);
        var app = WebApplication.CreateBuilder(args).Build();
        var tokens = new ConcurrentDictionary<string, JsonElement>();

        JsonElement? UserOf(HttpRequest req)
            => req.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ")
               && tokens.TryGetValue(h["Bearer ".Length..], out var u) ? u : null;

        app.MapPost("/api/login", (LoginRequest body) =>
        {
            foreach (var a in JsonDocument.Parse(File.ReadAllText(Path.Combine(data, Accounts))).RootElement.EnumerateArray())
            {
                var user = a.GetProperty("user");
                if (!string.Equals(user.GetProperty("email").GetString(), body.Email?.Trim(), StringComparison.OrdinalIgnoreCase)
                    || a.GetProperty("password").GetString() != body.Password) continue;
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                tokens[token] = user.Clone();
                return Results.Json(new { token, user });
            }
            return Results.Json(new { error = "Nieprawidłowy e-mail lub hasło." }, statusCode: 401);
        });

        app.MapGet("/api/me", (HttpRequest req) => UserOf(req) is { } user
            ? Results.Json(new { user })
            : Results.Json(new { error = "Sesja wygasła. Zaloguj się ponownie." }, statusCode: 401));

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            var files = Regex.Match(path, "^/([^/]+)/aktualizacje/pliki/", RegexOptions.IgnoreCase);
            if (path.TrimStart('/').Equals(Accounts, StringComparison.OrdinalIgnoreCase))
                ctx.Response.StatusCode = 404;
            else if (files.Success && !(UserOf(ctx.Request) is { } user
                         && user.GetProperty("games").EnumerateArray().Any(g => g.GetProperty("game").GetString() == files.Groups[1].Value)))
                ctx.Response.StatusCode = 403;
            else
                await next();
        });
        // Files by their URL path; the query string (?t=, ?h=) plays no part.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(data), ServeUnknownFileTypes = true });
        return app;
    }
}

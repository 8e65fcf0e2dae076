/*
 * Shapes of two JSON documents read from the server: the latest-launcher release record and one
 * entry of the news list. JsonPropertyName maps the Polish keys onto the properties, and a key
 * missing from the JSON leaves that property at its empty-string default.
 */
using System.Text.Json.Serialization;

namespace CyroRex;

/// <summary>
/// Opis najnowszej wersji launchera (launcher.json).
/// </summary>
public sealed class LauncherRelease
{
    [JsonPropertyName("wersja")] public string Version { get; set; } = "";
    [JsonPropertyName("plik")]   public string File { get; set; } = "";
    /// <summary>
    /// SelfUpdate compares this to the lowercase hex SHA-256 of the download by exact string
    /// equality, so an uppercase value never matches.
    /// </summary>
    [JsonPropertyName("h")]      public string Hash { get; set; } = "";
    [JsonPropertyName("opis")]   public string Notes { get; set; } = "";
}

/// <summary>Wpis z newsy.json — tytuł, tekst, data, obraz i link.</summary>
public sealed class NewsItem
{
    [JsonPropertyName("tytul")] public string Title { get; set; } = "";
    [JsonPropertyName("tekst")] public string Text { get; set; } = "";
    [JsonPropertyName("data")]  public string Date { get; set; } = "";
    [JsonPropertyName("obraz")] public string Image { get; set; } = "";
    [JsonPropertyName("url")]   public string Url { get; set; } = "";
}

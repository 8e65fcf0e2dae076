using System.Text.Json.Serialization;

namespace CyroRex;

/// <summary>
/// manifest.json – deklaracja „docelowego stanu" instalacji źródeł.
/// </summary>
public sealed class Manifest
{
    /// <summary>
    /// Field names in the JSON are Polish keys and short letters; the attributes map them, so
    /// renaming a property does not change the wire format.
    /// </summary>
    [JsonPropertyName("kanal")]  public string Channel { get; set; } = "";
    [JsonPropertyName("wersja")] public string Version { get; set; } = "";
    [JsonPropertyName("data")]   public string Date { get; set; } = "";
    [JsonPropertyName("opis")]   public string Notes { get; set; } = "";
    /// <summary>
    /// Used when the manifest omits "exe".
    /// </summary>
    [JsonPropertyName("exe")]    public string Exe { get; set; } = "Ixvevik.exe";
    [JsonPropertyName("pliki")]  public List<RemoteFile> Files { get; set; } = new();
    /// <summary>
    /// Raw text of a web game's app-manifest.json, written into the game folder after an install;
    /// not part of a channel manifest.
    /// </summary>
    [JsonIgnore] public string? Raw { get; set; }
}

public sealed class RemoteFile
{
    /// <summary>
    /// Size in bytes as listed by the server.
    /// </summary>
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("p")] public string Path { get; set; } = "";
    /// <summary>
    /// Compared as lowercase hex, so any digest written here must be lowercased first.
    /// </summary>
    [JsonPropertyName("h")] public string Hash { get; set; } = ""; // SHA-256, małe litery
}

/// <summary>Stan lokalny — z której wersji mamy pliki („co już mamy").</summary>
public sealed class InstallState
{
    public string Channel { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// Keyed by file path; duplicate paths collapse to one entry.
    /// </summary>
    public Dictionary<string, LocalFile> Files { get; set; } = new();
}

public sealed class LocalFile
{
    public long Size { get; set; }
    public string Hash { get; set; } = "";
    /// <summary>
    /// A file whose size and mtime still match can be treated as unchanged without hashing it
    /// again.
    /// </summary>
    public long Mtime { get; set; } // do szybkiego testu bez ponownego hashowania
}

/// <summary>Plan aktualizacji: czego pobrać i co usunąć.</summary>
public sealed record Plan(List<RemoteFile> Download, List<string> Remove, long DownloadBytes);


/// <summary>Postęp do wyświetlenia.</summary>
public sealed record Progress(string Stage, long Done, long Total, double BytesPerSecond);

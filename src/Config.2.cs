using System.IO;
using System.Text.Json;

namespace CyroRex;

/// <summary>
/// Ustawienia launchera gier Talvelio: %LocalAppData%\Rattalion\Launcher\ustawienia.json.
/// </summary>
public sealed class Config
{
    public string Selected { get; set; } = "ixvevik";
    public Dictionary<string, string> Channels { get; set; } = new();
    public Dictionary<string, string> GameDirs { get; set; } = new();
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
    public string Nick { get; set; } = "";

    public bool CloseOnLaunch { get; set; }

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvelio", "Launcher");
    static string FilePath => Path.Combine(Folder, "ustawienia.json");

    /// <summary>
    /// The default install path is derived from the entry's Folder, so each catalogue game gets its
    /// own subfolder.
    /// </summary>
    public static string DefaultGameDir(GameEntry g) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvelio", "Gry", g.Folder);

    /// Folder gry: wpisany ręcznie w ustawieniach ma pierwszeństwo, inaczej domyślny pod %LocalAppData%.
    public string GameDir(GameEntry g) =>
        GameDirs.TryGetValue(g.Id, out string? d) && !string.IsNullOrWhiteSpace(d) ? d : DefaultGameDir(g);

    /// <summary>
    /// Only the two known channel names are accepted; anything else stored in the file reads as
    /// stabilna.
    /// </summary>
    public string Channel(GameEntry g) => Channels.TryGetValue(g.Id, out string? c) && (c == "testy" || c == "stabilna") ? c : "stabilna";

    public static Config Load()
    {
        // A missing, unreadable or malformed settings file, or the JSON literal null, yields
        // default settings rather than an error.
        try { return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config(); }
        catch { return new Config(); }
    }

    public void Save()
    {
        // The folder may not exist on first save, and WriteAllText does not create directories.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

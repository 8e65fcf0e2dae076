/*
 * Holds launcher settings kept as indented JSON in a settings file under the local application
 * data folder. Install folders and update channels are stored per game, keyed by game id. Load
 * falls back to defaults when the file is missing or unreadable, and Save creates the folder
 * before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CyroRex;

public sealed class Config
{
    public string Selected { get; set; } = "ixvevik";
    public Dictionary<string, string> Channels { get; set; } = [];
    public bool CloseOnLaunch { get; set; }
    // Adres folderu instalacji per gra.
    public Dictionary<string, string> GameDirs { get; set; } = [];

    /// <summary>Domyślny folder gry.</summary>
    public static string DefaultGameDir(GameEntry g)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Talvelio", "Gry", g.Folder);

    /// <summary>
    /// A blank or whitespace override falls back to DefaultGameDir,
    /// %LOCALAPPDATA%\Talvelio\Gry\&lt;Folder&gt;.
    /// </summary>
    public string GameDir(GameEntry g)
        => GameDirs.TryGetValue(g.Id, out var d) && !string.IsNullOrWhiteSpace(d)
            ? d
            : DefaultGameDir(g);

    /// <summary>
    /// Only "testy" and "stabilna" are accepted; a missing entry or any other stored value reads as
    /// "stabilna".
    /// </summary>
    public string Channel(GameEntry g)
        => Channels.TryGetValue(g.Id, out var c) && c is "testy" or "stabilna"
            ? c : "stabilna";

    // Konto web-gry.
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
    public string Nick { get; set; } = "";
    public bool WebFullscreen { get; set; } = true;

    /// <summary>
    /// Shared with Games, which keeps its catalog cache and background images in this same folder.
    /// </summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talvelio", "Launcher");

    static string FilePath => Path.Combine(Folder, "ustawienia.json");

    public static Config Load()
    {
        try
        {
            // A file holding JSON null also yields a fresh Config. Properties absent from the file
            // keep their initializer defaults.
            return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config();
        }
        catch
        {
            // Any read or parse failure is swallowed and replaced by defaults, so a damaged file
            // is overwritten by the next Save.
            return new Config();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

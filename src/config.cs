/*
 * Keeps user settings as indented JSON in config.json under the roaming application-data folder.
 * Load returns defaults when the file is missing or unreadable, and Save writes all properties
 * back. BaseUrl and UpdateManifestUrl turn loosely entered addresses into full https URLs.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BestellCenter;

// --- Konfiguration --------------------------------------------------------
public class Config
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dordero", "BestellCenter");
    private static string FilePath => Path.Combine(Dir, "config.json");

    public string Url { get; set; } = "";
    public bool SilentPrint { get; set; } = true;
    public string Printer { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public bool AutoUpdate { get; set; } = true;
    public bool Autostart { get; set; } = false;
    public bool EscPos { get; set; } = true;
    public string BonStil { get; set; } = "modern";
    public int PapierMm { get; set; } = 80;

    public static Config Load()
    {
        try
        {
            // Any read or parse error gives a fresh default Config, and so does a file containing
            // JSON null.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config();
        }
        catch { }
        return new Config();
    }

    public void Save()
    {
        // Creates the folder first. Write errors are not caught here.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public string BaseUrl()
    {
        var u = (Url ?? "").Trim().TrimEnd('/');
        if (u == "") return "";
        if (!u.StartsWith("http://") && !u.StartsWith("https://")) u = "https://" + u;
        return u;
    }

    public string UpdateManifestUrl()
    {
        var u = (UpdateUrl ?? "").Trim();
        if (u != "") return u.StartsWith("http") ? u : "https://" + u;
        var b = BaseUrl();
        return b == "" ? "" : b + "/app/bestellcenter.json";
    }
}

/*
 * Tests the Config model against a throwaway configuration directory. It covers URL normalisation
 * in BaseUrl and UpdateManifestUrl, the round trip of Save and Load through config.json, and the
 * fallback to defaults when the file is missing or broken.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace BestellCenter.Tests;

// Einrichtung und Einstellungen: das Modell Config, gegen ein eigenes config.json-Verzeichnis.
public class ConfigTests
{
    public ConfigTests()
    {
        // Config.Dir liest unter Linux XDG_CONFIG_HOME: so rührt kein Test eine echte Konfiguration an.
        // Das Verzeichnis muss bestehen, sonst liefert GetFolderPath "".
        var tmp = Directory.CreateTempSubdirectory("bc-config-").FullName;
        // xUnit builds a new instance for each test, so every test gets its own empty directory.
        // The variable is process-wide and stays set after the test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp);
    }

    [Fact]
    public void BaseUrl_ergaenzt_https_behaelt_http_und_kuerzt_Schraegstriche_und_Leerzeichen()
    {
        Assert.Equal("https://pizza.example.ch", new Config { Url = "pizza.example.ch/" }.BaseUrl());
        Assert.Equal("http://pizza.example.ch/shop", new Config { Url = "  http://pizza.example.ch/shop// " }.BaseUrl());
        Assert.Equal("https://pizza.example.ch", new Config { Url = "https://pizza.example.ch" }.BaseUrl());
        // Leer: SetupWindow und AppSettingsWindow lehnen das ab.
        Assert.Equal("", new Config { Url = "  / " }.BaseUrl());
    }

    [Fact]
    public void UpdateManifestUrl_UpdateUrl_vor_Adresse_sonst_leer()
    {
        // An UpdateUrl is trimmed and gets https added like the address, and it wins over the
        // address. Without one, /app/bestellcenter.json is appended to BaseUrl. With no address at
        // all, the result is empty.
        Assert.Equal("https://cdn.example.ch/bc.json",
            new Config { Url = "pizza.example.ch", UpdateUrl = " cdn.example.ch/bc.json " }.UpdateManifestUrl());
        Assert.Equal("http://cdn.example.ch/bc.json",
            new Config { Url = "pizza.example.ch", UpdateUrl = "http://cdn.example.ch/bc.json" }.UpdateManifestUrl());
        Assert.Equal("https://pizza.example.ch/app/bestellcenter.json", new Config { Url = "pizza.example.ch/" }.UpdateManifestUrl());
        Assert.Equal("", new Config().UpdateManifestUrl());
    }

    [Fact]
    public void Save_dann_Load_gibt_jedes_Feld_zurueck()
    {
        var gespeichert = new Config
        {
            Url = "pizza.example.ch", SilentPrint = false, Printer = "Bondrucker Küche", UpdateUrl = "https://cdn.example.ch/bc.json",
            AutoUpdate = false, Autostart = true, EscPos = false, BonStil = "text", PapierMm = 58,
        };
        gespeichert.Save();

        Assert.True(File.Exists(Path.Combine(Config.Dir, "config.json")));
        // Comparing the JSON of both objects checks every serialized property at once, so a field
        // that Save or Load drops makes the strings differ.
        Assert.Equal(Felder(gespeichert), Felder(Config.Load()));
    }

    [Fact]
    public void Fehlende_oder_kaputte_config_json_gibt_die_Vorgaben()
    {
        // The first Load runs before any config.json exists in the fresh directory. The second
        // call reads truncated JSON and must still return the defaults rather than throw.
        Assert.Equal(Felder(new Config()), Felder(Config.Load()));

        Directory.CreateDirectory(Config.Dir);
        File.WriteAllText(Path.Combine(Config.Dir, "config.json"), "{ \"Url\": \"pizza.example.ch\", ");
        Assert.Equal(Felder(new Config()), Felder(Config.Load()));
    }

    private static string Felder(Config c) => JsonSerializer.Serialize(c);
}

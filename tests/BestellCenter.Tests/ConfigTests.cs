using System;
using System.IO;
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
        new Config
        {
            Url = "pizza.example.ch", SilentPrint = false, Printer = "Bondrucker Küche", UpdateUrl = "https://cdn.example.ch/bc.json",
            AutoUpdate = false, Autostart = true, EscPos = false, BonStil = "text", PapierMm = 58,
        }.Save();

        Assert.True(File.Exists(Path.Combine(Config.Dir, "config.json")));
        var c = Config.Load();
        Assert.Equal("pizza.example.ch", c.Url);
        Assert.False(c.SilentPrint);
        Assert.Equal("Bondrucker Küche", c.Printer);
        Assert.Equal("https://cdn.example.ch/bc.json", c.UpdateUrl);
        Assert.False(c.AutoUpdate);
        Assert.True(c.Autostart);
        Assert.False(c.EscPos);
        Assert.Equal("text", c.BonStil);
        Assert.Equal(58, c.PapierMm);
    }

    [Fact]
    public void Fehlende_oder_kaputte_config_json_gibt_die_Vorgaben()
    {
        AssertVorgaben(Config.Load());

        Directory.CreateDirectory(Config.Dir);
        File.WriteAllText(Path.Combine(Config.Dir, "config.json"), "{ \"Url\": \"pizza.example.ch\", ");
        AssertVorgaben(Config.Load());
    }

    private static void AssertVorgaben(Config c)
    {
        Assert.Equal("", c.Url);
        Assert.True(c.SilentPrint);
        Assert.Equal("", c.Printer);
        Assert.Equal("", c.UpdateUrl);
        Assert.True(c.AutoUpdate);
        Assert.False(c.Autostart);
        Assert.True(c.EscPos);
        Assert.Equal("modern", c.BonStil);
        Assert.Equal(80, c.PapierMm);
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BestellCenter.Tests;

// Selbst-Aktualisierung: ein HttpListener auf 127.0.0.1 steht für die Bestellseite.
// Unter dotnet test ist Environment.ProcessPath der dotnet-Host: nie einen Körper ausliefern,
// der die MZ- und 1-MB-Prüfung besteht, sonst würde der Host ersetzt.
public sealed class UpdaterTests : IDisposable
{
    private readonly HttpListener _seite = new();
    private readonly ConcurrentQueue<string> _anfragen = new();
    private readonly string _adresse;
    private string _manifest = "";

    public UpdaterTests()
    {
        _adresse = "http://127.0.0.1:" + FreierPort();
        _seite.Prefixes.Add(_adresse + "/");
        _seite.Start();
        _ = Task.Run(async () =>
        {
            while (_seite.IsListening)
            {
                HttpListenerContext k;
                try { k = await _seite.GetContextAsync(); } catch { return; }
                var pfad = k.Request.Url!.AbsolutePath;
                _anfragen.Enqueue(pfad);
                var body = Encoding.UTF8.GetBytes(pfad == "/app/bestellcenter.json" ? _manifest : "keine exe");
                k.Response.OutputStream.Write(body);
                k.Response.Close();
            }
        });
    }

    public void Dispose() => _seite.Close();

    private static int FreierPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    [Fact]
    public async Task Gleiche_oder_aeltere_Version_laedt_nur_das_Manifest()
    {
        foreach (var version in new[] { Updater.CurrentVersion, "0.9.12" })
        {
            _anfragen.Clear();
            _manifest = $$"""{ "version": "{{version}}", "url": "dl/BestellCenter.exe" }""";
            var meldungen = new List<string>();

            await Updater.CheckAndApply(new Config { Url = _adresse }, meldungen.Add);

            Assert.Equal(new[] { "/app/bestellcenter.json" }, _anfragen);
            Assert.Empty(meldungen);
        }
    }

    [Fact]
    public async Task Ohne_AutoUpdate_keine_Anfrage_und_ohne_Seite_still_zurueck()
    {
        _manifest = """{ "version": "99.0.0", "url": "dl/BestellCenter.exe" }""";
        await Updater.CheckAndApply(new Config { Url = _adresse, AutoUpdate = false });
        Assert.Empty(_anfragen);

        await Updater.CheckAndApply(new Config { Url = "http://127.0.0.1:" + FreierPort() });
    }

    [Fact]
    public async Task Neuere_Version_laedt_relative_url_und_verwirft_was_keine_exe_ist()
    {
        _manifest = """{ "version": "99.0.0", "url": "dl/BestellCenter.exe", "notes": "Neu" }""";
        var meldungen = new List<string>();

        await Updater.CheckAndApply(new Config { Url = _adresse }, meldungen.Add);

        Assert.Equal(new[] { "Aktualisierung auf 99.0.0 wird geladen…" }, meldungen);
        Assert.Equal(new[] { "/app/bestellcenter.json", "/app/dl/BestellCenter.exe" }, _anfragen);
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath)!;
        Assert.False(File.Exists(Path.Combine(exeDir, "BestellCenter.new.exe")));
    }
}

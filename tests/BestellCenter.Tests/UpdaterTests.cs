/*
 * Runs Updater.CheckAndApply against a local Kestrel server that records each requested path. The
 * server answers the manifest path with the current _manifest text and every other path with a
 * short non-exe body. Tests set _manifest, call the updater, then check the recorded paths and any
 * messages passed to the callback. These checks cover older or equal versions, disabled
 * auto-update, http addresses and links, and a newer version whose download must be discarded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace BestellCenter.Tests;

// Selbst-Aktualisierung: Kestrel auf 127.0.0.1 steht für die Bestellseite, über https mit einem
// Zertifikat, dem der Test selbst vertraut (CurrentUser\Root), und zum Vergleich über http.
// Unter dotnet test ist Environment.ProcessPath der dotnet-Host: nie einen Körper ausliefern,
// der die MZ- und 1-MB-Prüfung besteht, sonst würde der Host ersetzt.
public sealed class UpdaterTests : IAsyncLifetime
{
    private readonly ConcurrentQueue<string> _anfragen = new();
    /// <summary>
    /// Both ports are picked before Kestrel starts: one for https with the test certificate, one
    /// for plain http.
    /// </summary>
    private readonly int _httpsPort = FreierPort(), _httpPort = FreierPort();
    private readonly string _adresse;
    /// <summary>
    /// The request handler reads this field on every manifest request, so a test can change it
    /// between calls.
    /// </summary>
    private string _manifest = "";
    private WebApplication? _seite;
    private X509Certificate2? _zertifikat;

    public UpdaterTests() => _adresse = "https://127.0.0.1:" + _httpsPort;

    public async Task InitializeAsync()
    {
        using var rsa = RSA.Create(2048);
        var anfrage = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        // The address is an IP, so the certificate needs it as an IP entry in the subject
        // alternative name for host name checks to pass.
        san.AddIpAddress(IPAddress.Loopback);
        anfrage.CertificateExtensions.Add(san.Build());
        // The certificate is valid from yesterday to tomorrow, so it is already valid when the
        // tests run.
        _zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // Trusting the certificate in the current user's root store lets chain validation of
            // the local https server succeed.
            store.Add(X509CertificateLoader.LoadCertificate(_zertifikat.RawData));
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, _httpsPort, l => l.UseHttps(_zertifikat));
            k.Listen(IPAddress.Loopback, _httpPort);
        });
        _seite = builder.Build();
        _seite.Run(async k =>
        {
            _anfragen.Enqueue(k.Request.Path);
            await k.Response.WriteAsync(k.Request.Path == "/app/bestellcenter.json" ? _manifest : "keine exe");
        });
        await _seite.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _seite!.DisposeAsync();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_zertifikat!);
    }

    private static int FreierPort()
    {
        // Port 0 lets the system choose a free port, which is read back and then released.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    [Fact]
    public async Task Gleiche_oder_aeltere_Version_laedt_nur_das_Manifest()
    {
        // 0.9.12 stands for an older version. For both versions, only the manifest is requested
        // and no message is reported.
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

        // Nothing listens on this freshly picked port, and the test only needs the call to return
        // without throwing.
        await Updater.CheckAndApply(new Config { Url = "https://127.0.0.1:" + FreierPort() });
    }

    [Fact]
    public async Task Ueber_http_weder_Manifest_noch_EXE_laden()
    {
        _manifest = """{ "version": "99.0.0", "url": "dl/BestellCenter.exe" }""";
        await Updater.CheckAndApply(new Config { Url = "http://127.0.0.1:" + _httpPort });
        Assert.Empty(_anfragen);

        // The manifest is served over https but carries an absolute http download link. Only the
        // manifest request may arrive, and the http port must see no exe request.
        _manifest = $$"""{ "version": "99.0.0", "url": "http://127.0.0.1:{{_httpPort}}/app/dl/BestellCenter.exe" }""";
        var meldungen = new List<string>();
        await Updater.CheckAndApply(new Config { Url = _adresse }, meldungen.Add);
        Assert.Equal(new[] { "/app/bestellcenter.json" }, _anfragen);
        Assert.Empty(meldungen);
    }

    [Fact]
    public async Task Neuere_Version_laedt_relative_url_und_verwirft_was_keine_exe_ist()
    {
        _manifest = """{ "version": "99.0.0", "url": "dl/BestellCenter.exe", "notes": "Neu" }""";
        var meldungen = new List<string>();

        await Updater.CheckAndApply(new Config { Url = _adresse }, meldungen.Add);

        Assert.Equal(new[] { "Aktualisierung auf 99.0.0 wird geladen…" }, meldungen);
        // The relative url resolves against the manifest's folder /app/, giving
        // /app/dl/BestellCenter.exe.
        Assert.Equal(new[] { "/app/bestellcenter.json", "/app/dl/BestellCenter.exe" }, _anfragen);
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath)!;
        // The body "keine exe" fails the exe checks, so no BestellCenter.new.exe may appear next
        // to the running process.
        Assert.False(File.Exists(Path.Combine(exeDir, "BestellCenter.new.exe")));
    }
}

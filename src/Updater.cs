using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BestellCenter;

/// <summary>
/// Prüft beim Start still die Update-Seite. Gibt es eine neuere Version,
/// lädt die EXE herunter und startet danach neu. Läuft im Hintergrund –
/// Fehler (z. B. offline) ignorieren, das Programm öffnet ganz normal.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Lowercase names match the manifest keys, since System.Text.Json matches case-sensitively by
    /// default.
    /// </summary>
    private class Manifest
    {
        public string? version { get; set; }
        public string? url { get; set; }
        public string? notes { get; set; }
    }

    public static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Aufräumen vom letzten Update (alte EXE, die das System noch festhielt).</summary>
    public static void CleanupOld()
    {
        try
        {
            // The running EXE is renamed to .old during an update and can only be deleted on the
            // next start.
            var old = Path.Combine(AppDir(), "BestellCenter.old.exe");
            if (File.Exists(old)) File.Delete(old);
        }
        catch { }
    }

    /// <summary>
    /// Steps: https manifest, newer check, download, validate, swap, restart. Any early failure
    /// returns and startup continues normally.
    /// </summary>
    public static async Task CheckAndApply(Config cfg, Action<string>? status = null)
    {
        if (!cfg.AutoUpdate) return;
        var manifestUrl = cfg.UpdateManifestUrl();
        if (manifestUrl == "") return;
        // Nur über https: über http könnte ein Dritter Manifest und EXE unterschieben.
        if (!manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;

        Manifest? man;
        try
        {
            // The short timeout keeps an offline start from stalling.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            http.DefaultRequestHeaders.Add("User-Agent", "BestellCenter/" + CurrentVersion);
            var json = await http.GetStringAsync(manifestUrl);
            man = System.Text.Json.JsonSerializer.Deserialize<Manifest>(json);
        }
        catch { return; }   // kein Internet → einfach normal starten

        if (man == null || string.IsNullOrWhiteSpace(man.version) || string.IsNullOrWhiteSpace(man.url)) return;
        if (!IsNewer(man.version!, CurrentVersion)) return;   // bereits aktuell

        // Relativer Link: gegen die Manifest-Adresse aufloesen.
        try
        {
            // Example: manifest ".../update/manifest.json" with url "app.zip" resolves to
            // ".../update/app.zip".
            if (!man.url!.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                man.url = new Uri(new Uri(manifestUrl), man.url!).ToString();
        }
        catch { return; }
        // Checked again after resolving, because an absolute url may use http.
        if (!man.url!.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;

        var exePath = Environment.ProcessPath;
        var dir = Path.GetDirectoryName(exePath);
        if (exePath == null || dir == null) return;

        // Schreibrechte prüfen – am Arbeitsplatz liegt die EXE oft in
        // Programme/… (kein Schreibrecht). Dann kein Selbst-Update versuchen.
        if (!Writable(dir)) return;

        // Written beside the running EXE so the later File.Move stays on one volume.
        var newExe = Path.Combine(dir, "BestellCenter.new.exe");
        var oldExe = Path.Combine(dir, "BestellCenter.old.exe");
        try
        {
            status?.Invoke("Aktualisierung auf " + man.version + " wird geladen…");

            // Neue EXE herunterladen (Datei ODER ZIP, in dem die EXE liegt)
            byte[] bytes;
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                http.DefaultRequestHeaders.Add("User-Agent", "BestellCenter/" + CurrentVersion);
                bytes = await http.GetByteArrayAsync(man.url);
            }

            // ZIP-Download?
            if (bytes.Length > 4 && bytes[0] == 0x50 && bytes[1] == 0x4B)
            {
                using var zs = new MemoryStream(bytes);
                using var zip = new ZipArchive(zs, ZipArchiveMode.Read);
                var entry = zip.Entries.FirstOrDefault(x => x.Name.Equals("BestellCenter.exe", StringComparison.OrdinalIgnoreCase));
                if (entry == null) return;
                using var es = entry.Open();
                using var ms = new MemoryStream();
                await es.CopyToAsync(ms);
                bytes = ms.ToArray();
            }

            // Prüfen, dass es eine echte EXE ist (mind. 1 MB, MZ-Kennung)
            if (bytes.Length < 1_000_000 || bytes[0] != 0x4D || bytes[1] != 0x5A) return;

            await File.WriteAllBytesAsync(newExe, bytes);

            // Prüfen, dass die neue Datei wirklich neuer ist,
            // bevor sie gegen die alte EXE getauscht wird
            try
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(newExe);
                // The file's own version must also be newer. Example: manifest 1.3.0 but file
                // 1.2.0 → file deleted, no swap.
                if (!IsNewer(fvi.FileVersion ?? "0.0.0", CurrentVersion))
                {
                    File.Delete(newExe);
                    return;
                }
            }
            catch { try { File.Delete(newExe); } catch { } return; }

            // Tausch: alte EXE weg (in .old umbenennen), neue an den Platz
            if (File.Exists(oldExe)) File.Delete(oldExe);
            // A running EXE can be renamed but not overwritten, so it is moved aside first. If the
            // second Move fails, the catch moves it back.
            File.Move(exePath, oldExe);
            File.Move(newExe, exePath);

            status?.Invoke("Neustart…");
            // Neu starten
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = true });
            // Exits so the new process starts alone.
            Environment.Exit(0);
        }
        catch
        {
            try { if (File.Exists(newExe)) File.Delete(newExe); }
            catch { }
            // Schlug der zweite Tausch fehl, die alte EXE an ihren Platz zurück
            try { if (!File.Exists(exePath) && File.Exists(oldExe)) File.Move(oldExe, exePath); }
            catch { }
        }
    }

    private static string AppDir() => Path.GetDirectoryName(Environment.ProcessPath)
                                      ?? AppContext.BaseDirectory;

    private static bool Writable(string dir)
    {
        try
        {
            // Probes with a random name, then deletes the file.
            var test = Path.Combine(dir, ".w_" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(test, "x");
            File.Delete(test);
            return true;
        }
        catch { return false; }
    }

    // Versionsvergleich: "1.1.0" > "1.0.9"
    private static bool IsNewer(string a, string b)
    {
        // Compares major, minor and build. Equal versions return false, so the same version is
        // never reinstalled.
        var pa = Parse(a); var pb = Parse(b);
        for (int i = 0; i < 3; i++)
            if (pa[i] != pb[i]) return pa[i] > pb[i];
        return false;
    }

    /// <summary>
    /// Missing parts become 0 and non-digit suffixes are cut. Examples: "2" → [2,0,0], "1.2.3-beta"
    /// → [1,2,3]. Parts after the third are ignored.
    /// </summary>
    private static int[] Parse(string v)
    {
        var parts = (v ?? "").Split('.');
        var res = new int[3];
        for (int i = 0; i < 3 && i < parts.Length; i++)
            int.TryParse(new string(parts[i].TakeWhile(char.IsDigit).ToArray()), out res[i]);
        return res;
    }
}

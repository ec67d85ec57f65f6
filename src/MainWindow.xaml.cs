/*
 * Hosts the ordering console in a WebView2 and injects a script that reports print jobs, raw
 * receipt data and new-order toasts back through web messages. OnWebMessage routes each message.
 * HTML receipts go into a queue that PumpPrint and DoPrint work through one at a time in the
 * second web view. ESC/POS data goes straight to the configured printer. New orders raise the
 * window, play a sound, show a tray balloon and flash the taskbar. Closing the window only hides
 * it to the tray, and the process ends only through the logout confirmations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace BestellCenter;

public partial class MainWindow : Window
{
    private readonly Config _cfg;
    private System.Windows.Forms.NotifyIcon? _tray;
    private System.Media.SoundPlayer? _orderSound;

    // Hinweis auf eine neue Bestellung und Bon-Druck: das Skript hängt sich an
    // den Toast und das Druck-iframe der Konsole.
    private const string Inject = @"
(function(){
  if (window.__dorderoBC) return; window.__dorderoBC = 1; window.__dorderoEscPos = __ESCPOS__;
  function send(o){ try{ window.chrome.webview.postMessage(JSON.stringify(o)); }catch(e){} }
  function hookPrint(){
    var f = document.getElementById('printframe');
    if (!f || f.__bcHooked) return; f.__bcHooked = 1;
    f.addEventListener('load', function(){
      try { f.contentWindow.print = function(){
        send({ type:'print', html:'<!DOCTYPE html>' + f.contentDocument.documentElement.outerHTML });
      }; } catch(e){}
    });
  }
  function hookToast(){
    var t = document.getElementById('toast');
    if (!t || t.__bcHooked) return; t.__bcHooked = 1;
    new MutationObserver(function(){
      if (t.classList.contains('show')) {
        var txt = (t.textContent || '').trim();
        if (/estellung|ommande|rder|ipari/.test(txt)) send({ type:'neworder', text: txt });   // de/fr/en/tr — Rückfall; die Konsole meldet seit app.js 22 selbst
      }
    }).observe(t, { attributes:true, attributeFilter:['class'] });
  }
  document.addEventListener('DOMContentLoaded', function(){
    hookPrint(); hookToast();
    new MutationObserver(function(){ hookPrint(); hookToast(); })
      .observe(document.documentElement, { childList:true, subtree:true });
  });
})();";

    /// <summary>
    /// Builds the window, the tray icon and the optional order sound, and defers WebView2 setup to
    /// Loaded, when the controls can be initialised.
    /// </summary>
    public MainWindow(Config cfg)
    {
        InitializeComponent();
        _cfg = cfg;
        SiteLbl.Text = _cfg.BaseUrl().Replace("https://", "").Replace("http://", "");
        InitTray();
        try
        {
            var s = System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("BestellCenter.order-sound.wav");
            // Loading up front means Play later needs no read from the stream. If the embedded
            // sound is missing or fails to load, _orderSound stays null and new orders make no
            // sound.
            if (s != null) { _orderSound = new System.Media.SoundPlayer(s); _orderSound.Load(); }
        }
        catch { }
        Loaded += async (_, _) => await InitWeb();
        Closing += MainWindow_Closing;
        // Runs only after a close got past MainWindow_Closing, that is after the logout
        // confirmations. It disposes the tray icon and both web views, then ends the process with
        // exit code 0.
        Closed += (_, _) =>
        {
            try { _tray?.Dispose(); } catch { }
            try { Web?.Dispose(); } catch { }
            try { PrintWeb?.Dispose(); } catch { }
            Environment.Exit(0);
        };
    }

    /// <summary>
    /// Set only by Abmelden_Click once every confirmation has been accepted, and it is the one way
    /// a Closing event is let through.
    /// </summary>
    private bool _confirmedClose;
    /// <summary>
    /// Keeps the "still running" balloon to the first hide of each run.
    /// </summary>
    private bool _trayHintShown;

    /* Schließ-Knopf: NIEMALS beenden – nur ins Tray. */
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_confirmedClose) return;
        // Cancelling and hiding keeps the web view loaded, so the console goes on receiving orders
        // while the window is hidden.
        e.Cancel = true;
        Hide();
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            try
            {
                _tray.BalloonTipTitle = "Bestell-Center läuft weiter";
                _tray.BalloonTipText = "Bestellungen kommen weiter an. Doppelklick auf das Symbol öffnet das Fenster. Beenden: über „Abmelden\".";
                _tray.ShowBalloonTip(6000);
            }
            catch { }
        }
    }

    /// <summary>
    /// Four confirmations in a row, three message boxes and then ClosePrompt. Any answer other than
    /// Yes or true stops the logout and keeps the window open.
    /// </summary>
    private void Abmelden_Click(object s, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Möchtest du das Bestell-Center wirklich schliessen?",
                "Beenden — Schritt 1 von 4",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (MessageBox.Show(
                "Solange das Programm geschlossen ist, gehen KEINE neuen Bestellungen ein und es werden KEINE Bons gedruckt.",
                "Beenden — Schritt 2 von 4",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (MessageBox.Show(
                "Vorletzte Bestätigung: Programm jetzt wirklich beenden?",
                "Beenden — Schritt 3 von 4",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (new ClosePrompt { Owner = this }.ShowDialog() != true) return;
        _confirmedClose = true;
        Close();
    }

    private async System.Threading.Tasks.Task InitWeb()
    {
        // The profile lives under Config.Dir, so cookies and logins stay in place between runs.
        var profile = Path.Combine(Config.Dir, "profile");
        // Kept in _env so PumpPrint can start the print view on the same environment and profile.
        _env = await CoreWebView2Environment.CreateAsync(null, profile);
        await Web.EnsureCoreWebView2Async(_env);
        try { Web.CoreWebView2.IsMuted = true; } catch { }     // Bons stumm – Zuruf kommt vom System-Sound
        // Registered before the first Navigate, so it runs on every document, including the first
        // one. __ESCPOS__ becomes 1 or 0 from the EscPos setting.
        await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            Inject.Replace("__ESCPOS__", _cfg.EscPos ? "1" : "0"));
        Web.CoreWebView2.WebMessageReceived += OnWebMessage;
        // An empty page title leaves just "Bestell-Center". A title such as "Orders" becomes
        // "Orders — Bestell-Center".
        Web.CoreWebView2.DocumentTitleChanged += (_, _) => Title = (Web.CoreWebView2.DocumentTitle is { Length: >0 } t ? t + " — " : "") + "Bestell-Center";
        // Ziel-Fenster (Rechtsklick ▸ "In neuem Fenster öffnen") hier abfangen:
        // in der App im selben Fenster laden.
        Web.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops WebView2 from opening its own popup window.
            e.Handled = true;
            Web.CoreWebView2.Navigate(e.Uri);
        };
        // Opens on the console with the orders button highlighted.
        Go("konsole/", BtnOrders);
    }

    private void Go(string path, object activeBtn)
    {
        // Does nothing until InitWeb has created CoreWebView2, because of the null-conditional.
        // Button highlights are still updated.
        Web.CoreWebView2?.Navigate(_cfg.BaseUrl() + "/" + path);
        foreach (var b in new[] { BtnOrders, BtnPos, BtnAdmin, BtnShop })
            b.Background = ReferenceEquals(b, activeBtn) ? (Brush)FindResource("Accent") : Brushes.Transparent;
    }

    /// <summary>
    /// Each nav button carries its relative path in Tag, for example "konsole/", which Go appends
    /// to the base URL.
    /// </summary>
    private void Nav_Click(object s, RoutedEventArgs e) => Go((string)((Button)s).Tag!, s);
    private void Reload_Click(object s, RoutedEventArgs e) => Web.CoreWebView2?.Reload();

    private void Win_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.F11) ToggleKiosk();
        if (e.Key == Key.F5) Web.CoreWebView2?.Reload();
    }

    // ---------- Druck ----------
    private bool _printBusy;
    /// <summary>
    /// Saved on entry to kiosk mode, so that leaving it restores the earlier state and border
    /// style.
    /// </summary>
    private WindowState _preKioskState;
    private WindowStyle _preKioskStyle = WindowStyle.SingleBorderWindow;
    /// <summary>
    /// Starts at MinValue, so the first new-order message always passes the 4-second debounce.
    /// </summary>
    private DateTime _lastNewOrder = DateTime.MinValue;

    private bool _kiosk;
    /// <summary>
    /// Kiosk mode removes the border and maximises the window, and F11 calls this again to toggle
    /// back.
    /// </summary>
    private void ToggleKiosk()
    {
        if (!_kiosk)
        {
            _preKioskState = WindowState; _preKioskStyle = WindowStyle;
            WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; _kiosk = true;
        }
        else
        {
            WindowStyle = _preKioskStyle; WindowState = _preKioskState; _kiosk = false;
        }
    }

    /// <summary>
    /// Any message that fails to parse or lacks "type" is dropped silently by the outer catch.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(e.TryGetWebMessageAsString());
            var type = doc.RootElement.GetProperty("type").GetString();
            if (type == "print")
            {
                // Jobs are queued because a receipt can arrive while another one is still
                // printing.
                _printQueue.Enqueue(doc.RootElement.GetProperty("html").GetString() ?? "");
                PumpPrint();
            }
            else if (type == "escpos")
            {
                try
                {
                    var o = doc.RootElement.GetProperty("o");
                    byte[]? raw = null;
                    // Unless the receipt style is "text", BonBild renders the receipt for the
                    // paper width. If that throws, raw stays null.
                    if (_cfg.BonStil != "text")
                    {
                        try { raw = BonBild.EscPosBytes(o, _cfg.PapierMm); } catch { raw = null; }
                    }
                    // Falls back to the plain EscPos builder whenever no rendered bytes exist.
                    raw ??= EscPos.Build(o);
                    // A failed raw print is reported only through a tray balloon, and the receipt
                    // is not retried.
                    if (!EscPos.RawPrint(_cfg.Printer, raw))
                        Dispatcher.Invoke(() => _tray?.ShowBalloonTip(4000, "Bon nicht gedruckt", "Der Bon konnte nicht an den Bondrucker gesendet werden.", System.Windows.Forms.ToolTipIcon.Warning));
                }
                catch { }
            }
            else if (type == "neworder")
            {
                // Fallback-Hinweis auf neue Bestellung – vom injizierten Skript gemeldet
                var now = DateTime.UtcNow;
                // Example: toasts 2 s apart give one alert, while a toast 5 s after the last
                // accepted one gives another.
                if ((now - _lastNewOrder).TotalSeconds < 4) return;   // Entprellen
                _lastNewOrder = now;
                var txt = doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() : "Neue Bestellung!";
                // Raising the window and playing the sound run on the dispatcher. Notify invokes
                // the dispatcher itself.
                Dispatcher.Invoke(() =>
                {
                    BringToFront();
                    try { _orderSound?.Play(); } catch { }
                });
                Notify(txt ?? "Neue Bestellung!");
            }
        }
        catch { }
    }

    /// <summary>
    /// FIFO of receipt HTML strings, filled by OnWebMessage and emptied by PumpPrint.
    /// </summary>
    private readonly Queue<string> _printQueue = new();
    /// <summary>
    /// The job currently in PrintWeb, which DoPrint reads to pick the page format.
    /// </summary>
    private string _printHtml = "";
    private CoreWebView2Environment? _env;

    /// <summary>
    /// Takes one job at a time. _printBusy stays true until DoPrint finishes, and DoPrint calls
    /// back here for the next job.
    /// </summary>
    private async void PumpPrint()
    {
        if (_printBusy || _printQueue.Count == 0) return;
        _printBusy = true;
        // The print view is created on first use only, and the NavigationCompleted handler is
        // attached just this once, so every later NavigateToString also ends in DoPrint.
        if (PrintWeb.CoreWebView2 is null)
        {
            try
            {
                await PrintWeb.EnsureCoreWebView2Async(_env);
                PrintWeb.CoreWebView2.NavigationCompleted += async (_, _) => await DoPrint();
            }
            catch { _printBusy = false; return; }
        }
        // Navigating to the HTML string fires NavigationCompleted, which in turn starts DoPrint.
        _printHtml = _printQueue.Dequeue();
        PrintWeb.CoreWebView2.NavigateToString(_printHtml);
    }

    // A4/A5-Seiten aus dem Bon-HTML ("@page{size:A4;margin:<oben>mm <links>mm}").
    // Rückgabe: Seite + Rand in Zoll, sonst null.
    private static (double W, double H, double Mt, double Ml)? BlattFormat(string? html)
    {
        // Converts a millimetre string to inches. A value that double.Parse rejects throws, and
        // the catch in DoPrint then opens the print dialog.
        static double mm(string v) => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture) / 25.4;
        var mA = System.Text.RegularExpressions.Regex.Match(html ?? "",
            @"@page\{size:(A4|A5);margin:([\d.]+)mm ([\d.]+)mm");
        if (mA.Success)
        {
            // Example: "@page{size:A4;margin:10mm 5mm" gives 8.27 × 11.69 in, top and bottom
            // 10/25.4 ≈ 0.39 in, left and right 5/25.4 ≈ 0.20 in.
            var f = mA.Groups[1].Value == "A4" ? (8.27, 11.69) : (5.83, 8.27); // Zoll
            return (f.Item1, f.Item2, mm(mA.Groups[2].Value), mm(mA.Groups[3].Value));
        }
        return null;
    }

    private async System.Threading.Tasks.Task DoPrint()
    {
        // Ignores a NavigationCompleted when no job is running.
        if (!_printBusy) return;
        try
        {
            if (_cfg.SilentPrint)
            {
                var settings = PrintWeb.CoreWebView2.Environment.CreatePrintSettings();
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintHeaderAndFooter = false;
                // A4/A5 receipts get their exact page size and margins mirrored top/bottom and
                // left/right. All other receipts keep the default size with 0.2 in margins.
                if (BlattFormat(_printHtml) is { } f)
                {
                    settings.PageWidth = f.W; settings.PageHeight = f.H;
                    settings.MarginTop = f.Mt; settings.MarginBottom = f.Mt;
                    settings.MarginLeft = f.Ml; settings.MarginRight = f.Ml;
                    settings.ScaleFactor = 1.0;
                }
                else { settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0.2; }
                // With no printer configured, PrintAsync uses the default printer.
                if (!string.IsNullOrWhiteSpace(_cfg.Printer)) settings.PrinterName = _cfg.Printer;
                var status = await PrintWeb.CoreWebView2.PrintAsync(settings);
                // If silent printing does not succeed, the system dialog still lets the user print
                // by hand.
                if (status != CoreWebView2PrintStatus.Succeeded)
                    PrintWeb.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            }
            else PrintWeb.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
        }
        catch
        {
            try { PrintWeb.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System); } catch { }
        }
        // Cleared after every outcome, so one failed job cannot block the queue.
        _printBusy = false;
        if (_printQueue.Count > 0) PumpPrint();
    }

    // ---------- Vordergrund + Hinweis ----------
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    /// <summary>
    /// Sequential layout keeps the field order as the native flash struct expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }

    public void BringToFront()
    {
        // A minimised window is restored maximised, not to its earlier size.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
        if (!IsVisible) Show();
        // Switching Topmost on and off again lifts the window above others without leaving it
        // pinned on top.
        Activate(); Topmost = true; Topmost = false; Focus();
    }

    private void InitTray()
    {
        System.Drawing.Icon icon;
        // Uses the program's own icon, and the generic application icon if that cannot be read.
        try { icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!; }
        catch { icon = System.Drawing.SystemIcons.Application; }
        _tray = new System.Windows.Forms.NotifyIcon { Icon = icon, Visible = true, Text = "Bestell-Center" };
        // Tray events are marshalled to the dispatcher before the window is touched.
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(BringToFront);
    }

    /// <summary>
    /// The balloon title shows the site label, so alerts from different sites can be told apart.
    /// </summary>
    private void Notify(string text)
    {
        Dispatcher.Invoke(() =>
        {
            _tray.BalloonTipTitle = "🛎️ " + SiteLbl.Text;
            _tray.BalloonTipText = text;
            _tray.ShowBalloonTip(6000);
            FlashTaskbar();
        });
    }

    private void FlashTaskbar()
    {
        // cbSize must hold the struct's own marshalled size. The handle is that of this WPF
        // window.
        var fi = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = new WindowInteropHelper(this).Handle,
            dwFlags = 0x3 /*ALL*/,
            uCount = 6,
            dwTimeout = 0
        };
        FlashWindowEx(ref fi);
    }

    // ---------- Einstellungen ----------
    private void AppSettings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog edits the shared _cfg object directly, and only an OK result saves it.
        var w = new AppSettingsWindow(_cfg) { Owner = this };
        if (w.ShowDialog() == true)
        {
            _cfg.Save(); ApplyAutostart();
            SiteLbl.Text = _cfg.BaseUrl().Replace("https://", "").Replace("http://", "");
            // The base URL may have changed, so the label is refreshed and the console reloaded
            // from the new address.
            Go("konsole/", BtnOrders);
        }
    }

    private void ApplyAutostart()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // The quotes keep a program path that contains spaces in one piece. When autostart is
            // off, the value is deleted, and passing false means a missing value raises no error.
            if (_cfg.Autostart) k?.SetValue("dorderoBestellCenter", $"\"{Environment.ProcessPath}\"");
            else k?.DeleteValue("dorderoBestellCenter", false);
        }
        catch { }
    }
}

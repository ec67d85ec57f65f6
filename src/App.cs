using System;
using System.Windows;
using System.Threading;

namespace BestellCenter
{
    public partial class App : Application
    {
        // Einzel-Instanz: Mutex = das Schloss. Ein zweiter Start findet es
        // belegt, funkt dem laufenden per Wecker-Event her ("bring to front")
        // und beendet sich.
        private const string SchlossName = @"Local\dordero.BestellCenter.einzig";
        private const string WeckerName = @"Local\dordero.BestellCenter.zeigen";
        private static Mutex? _schloss;
        private static EventWaitHandle? _wecker;
        private static bool EinzigeInstanz()
        {
            _schloss = new Mutex(false, SchlossName);
            bool ersteInstanz;
            // An abandoned mutex still gives ownership, so a crashed earlier instance does not
            // block the next start.
            try { ersteInstanz = _schloss.WaitOne(0); }
            catch (AbandonedMutexException) { ersteInstanz = true; }
            if (ersteInstanz) return true;

            // Schon einer läuft → ihn nach vorn holen lassen und dann gehen.
            try
            {
                // The running instance creates the event only after taking the mutex, so early in
                // its startup no wake-up can be sent.
                if (EventWaitHandle.TryOpenExisting(WeckerName, out var w))
                {
                    w.Set(); w.Dispose();
                }
            }
            catch { }
            // Waits up to 8 s in case the running instance is closing; only then does this start
            // continue as the single instance.
            try { ersteInstanz = _schloss.WaitOne(TimeSpan.FromSeconds(8)); }
            catch (AbandonedMutexException) { ersteInstanz = true; }
            return ersteInstanz;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            if (!EinzigeInstanz())
            {
                Shutdown(); return;
            }
            // Wecker-Thread: ein zweiter Start ruft, die aktuelle kommt nach vorn.
            _wecker = new EventWaitHandle(false, EventResetMode.AutoReset, WeckerName);
            // Background thread, so the endless wait never keeps the process alive.
            var thr = new Thread(() =>
            {
                while (true)
                {
                    _wecker.WaitOne();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        (MainWindow as MainWindow)?.BringToFront();
                    }));
                }
            }) { IsBackground = true, Name = "Zweitstart-Wecker" };
            thr.Start();

            base.OnStartup(e);

            Updater.CleanupOld();

            var cfg = Config.Load();

            // Erststart ohne Adresse → Setup zeigen.
            if (string.IsNullOrWhiteSpace(cfg.BaseUrl()))
            {
                var setup = new SetupWindow(cfg);
                if (setup.ShowDialog() != true) { Shutdown(); return; }
                cfg.Save();
            }

            // Aktualisierungs-Check: zuerst und währenddessen sichtbar ein
            // eigenes kleines Fenster (kein unsichtbarer Splash, kein Hänger).
            UpdateWindow? splash = null;
            try
            {
                // The status window appears only on the first message; Invoke because the callback
                // may run off the UI thread.
                await Updater.CheckAndApply(cfg, msg =>
                    Dispatcher.Invoke(() =>
                    {
                        if (splash == null) { splash = new UpdateWindow(); splash.Show(); }
                        splash.SetStatus(msg);
                    }));
            }
            catch { /* sicherheitshalber weiter mit der alten Version */ }
            splash?.Close();

            var main = new MainWindow(cfg);
            // The wake-up thread only acts when MainWindow is this window.
            MainWindow = main;
            main.Show();

            // Alle 30 Min nachsehen; aktualisiert wird nur nachts (03–05 Uhr).
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            timer.Tick += async (_, _) =>
            {
                int h = DateTime.Now.Hour;
                // Passes only 03:00–04:59, about four ticks per night.
                if (h < 3 || h >= 5) return;
                try { await Updater.CheckAndApply(cfg); } catch { }
            };
            timer.Start();
        }
    }
}

/*
 * Edits a shared Config as a modal dialog: the constructor copies each setting into its control,
 * and Save_Click writes them back and closes with DialogResult true only when BaseUrl() is
 * non-empty. The caller owns the Config and decides whether to persist it.
 */
using System.Windows;
using System.Drawing.Printing;

namespace BestellCenter
{
    public partial class AppSettingsWindow : Window
    {
        private readonly Config _cfg;
        private const string DefaultPrinterLabel = "(Windows-Standarddrucker)";

        public AppSettingsWindow(Config cfg)
        {
            InitializeComponent();
            _cfg = cfg;
            UrlBox.Text = cfg.Url;
            EscPosChk.IsChecked = cfg.EscPos;
            // Any style other than "text" shows as index 0, which Save writes back as "modern".
            StilBox.SelectedIndex = cfg.BonStil == "text" ? 1 : 0;
            // Any paper width other than 58 shows as index 0, which Save turns into 80.
            PapierBox.SelectedIndex = cfg.PapierMm == 58 ? 1 : 0;
            SilentChk.IsChecked = cfg.SilentPrint;
            LoadPrinters(cfg.Printer);
            AutoChk.IsChecked = cfg.Autostart;
            UpdChk.IsChecked = cfg.AutoUpdate;
            VerTxt.Text = "Version " + Updater.CurrentVersion + " · dordero.ch";
        }

        private void Save_Click(object s, RoutedEventArgs e)
        {
            _cfg.Url = UrlBox.Text.Trim();
            _cfg.EscPos = EscPosChk.IsChecked == true;
            _cfg.BonStil = StilBox.SelectedIndex == 1 ? "text" : "modern";
            _cfg.PapierMm = PapierBox.SelectedIndex == 1 ? 58 : 80;
            _cfg.SilentPrint = SilentChk.IsChecked == true;
            // Drucker-Feld: Platzhalterzeile = leer (Windows-Standard),
            // sonst der Gerätename.
            var gewaehlt = PrinterBox.SelectedItem as string ?? "";
            _cfg.Printer = gewaehlt == DefaultPrinterLabel ? "" : gewaehlt.Trim();
            _cfg.Autostart = AutoChk.IsChecked == true;
            _cfg.AutoUpdate = UpdChk.IsChecked == true;
            // Validation runs after the fields are copied; on an empty address the dialog stays
            // open and DialogResult is not set.
            if (_cfg.BaseUrl() == "")
            {
                MessageBox.Show("Bitte eine gültige Adresse eingeben.", "Bestell-Center",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;

        // Druckerliste füllen. Der eingetragene Name bleibt erhalten, auch
        // falls der Drucker gerade nicht installiert ist.
        private void LoadPrinters(string current)
        {
            PrinterBox.Items.Clear();
            PrinterBox.Items.Add(DefaultPrinterLabel);
            // If listing installed printers fails, the list keeps only the placeholder and any
            // saved name.
            try
            {
                foreach (string n in PrinterSettings.InstalledPrinters)
                    PrinterBox.Items.Add(n);
            }
            catch { }

            if (string.IsNullOrWhiteSpace(current))
            {
                PrinterBox.SelectedItem = DefaultPrinterLabel;
                return;
            }
            // A saved printer that is not installed is added so it stays selected and survives
            // another save.
            if (!PrinterBox.Items.Contains(current)) PrinterBox.Items.Add(current);
            PrinterBox.SelectedItem = current;
        }
    }
}

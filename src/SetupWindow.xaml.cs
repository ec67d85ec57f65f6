/*
 * First-run dialog that asks for the site address and closes with true only when it yields a base
 * URL.
 */
using System.Windows;

namespace BestellCenter;

public partial class SetupWindow : Window
{
    private readonly Config _cfg;

    public SetupWindow(Config cfg)
    {
        InitializeComponent();
        _cfg = cfg;
        UrlBox.Text = cfg.Url;
        UrlBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        _cfg.Url = UrlBox.Text.Trim();
        // An empty BaseUrl keeps the dialog open so the address can be entered again.
        if (_cfg.BaseUrl() == "")
        {
            MessageBox.Show("Bitte die Adresse der Bestellseite eingeben.", "Bestell-Center", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }
}

/*
 * Confirmation dialog that returns true only once the checkbox is ticked; Close stays disabled
 * until then, and Cancel returns false.
 */
using System.Windows;

namespace BestellCenter;

public partial class ClosePrompt : Window
{
    public ClosePrompt() => InitializeComponent();

    private void Chk_Changed(object s, RoutedEventArgs e) =>
        CloseBtn.IsEnabled = ConfirmChk.IsChecked == true;

    private void Close_Click(object s, RoutedEventArgs e)
    {
        if (ConfirmChk.IsChecked != true) return;
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}

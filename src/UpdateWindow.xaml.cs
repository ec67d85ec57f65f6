/*
 * Shows update progress text. SetStatus can be called from any thread.
 */
using System.Windows;

namespace BestellCenter;

public partial class UpdateWindow : Window
{
    public UpdateWindow() => InitializeComponent();

    public void SetStatus(string s) => Dispatcher.Invoke(() => StatusTxt.Text = s);
}

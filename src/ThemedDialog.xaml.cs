/*
 * Shows a modal message box or confirmation box owned by another window. It can only be created
 * through ShowInfo and Confirm. Confirm returns true only when the confirm button set
 * DialogResult, and cancelling or closing the window any other way counts as false.
 */
using System.Windows;
using System.Windows.Interop;

namespace MusikdateienSyncer;

public partial class ThemedDialog : Window
{
    private ThemedDialog(Window owner, string title, string message, bool confirmation, string icon)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;
        HeadingText.Text = title;
        MessageText.Text = message;
        IconText.Text = icon;
        CancelButton.Visibility = confirmation ? Visibility.Visible : Visibility.Collapsed;
        ConfirmButton.Content = confirmation ? "Synchronisieren" : "OK";
    }

    public static void ShowInfo(Window owner, string title, string message, string icon = "i")
        => new ThemedDialog(owner, title, message, false, icon).ShowDialog();

    public static bool Confirm(Window owner, string title, string message)
        => new ThemedDialog(owner, title, message, true, "?").ShowDialog() == true;

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The window handle exists from this event on, so the title bar can be themed here;
    /// ApplyTitleBar does nothing before that.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        ThemeManager.ApplyTitleBar(this);
    }
}

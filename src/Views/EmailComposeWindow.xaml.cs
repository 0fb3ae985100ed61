using System.Windows;
using ZalriTia.Models;

namespace ZalriTia.Views;

/// <summary>
/// Edits the e-mail draft in place; the caller builds the message from the same draft afterwards.
/// The dialog result is true only on Send, so closing or cancelling sends and records nothing.
/// </summary>
public partial class EmailComposeWindow : Window
{
    public EmailComposeWindow(DocumentEmailDraft draft)
    {
        InitializeComponent();
        DataContext = draft;
    }

    private void Send_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

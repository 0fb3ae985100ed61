using System.Windows;
using System.Windows.Controls;
using ZalriTia.ViewModels;

namespace ZalriTia.Views;

/// <summary>
/// Every setting of the program. A PasswordBox cannot be bound, so the SMTP password is passed
/// between the box and the ViewModel here; Load/Reload announce a new password through
/// PropertyChanged.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not SettingsViewModel viewModel) return;
            SmtpPasswordBox.Password = viewModel.SmtpPassword;
            viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(SettingsViewModel.SmtpPassword) or "" && SmtpPasswordBox.Password != viewModel.SmtpPassword)
                    SmtpPasswordBox.Password = viewModel.SmtpPassword;
            };
        };
    }

    private void SmtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel viewModel) viewModel.SmtpPassword = SmtpPasswordBox.Password;
    }
}

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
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

/// <summary>
/// The image in the file at a path, read whole when loaded so the file stays free to be overwritten
/// or deleted (a new logo or letterhead is stored under the same name); no image for a missing file.
/// </summary>
public sealed class ImageFileConverter : IValueConverter
{
    public static BitmapImage Load(string path)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string path && File.Exists(path) ? Load(path) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

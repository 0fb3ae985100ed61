using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ZalriTia.ViewModels;

namespace ZalriTia.Views;

/// <summary>
/// Supplier CSV import with a profile; closes with DialogResult true once an import has run, so the
/// caller reloads its list. Owner is set by the caller.
/// </summary>
public partial class SmartCsvImportWindow : Window
{
    public SmartCsvImportWindow()
    {
        InitializeComponent();
        var viewModel = new SmartCsvImportViewModel();
        viewModel.ImportCompleted += (_, _) => DialogResult = true;
        DataContext = viewModel;
    }
}

/// <summary>
/// Shows the language text of a resource key (profile groups, the universal profile, customer import
/// field labels); a text that is no key, such as a maker's name, is shown as it is.
/// </summary>
public sealed class ResourceTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string key && Application.Current.TryFindResource(key) is string text ? text : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

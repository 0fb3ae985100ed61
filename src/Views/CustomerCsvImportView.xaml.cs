using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using ZalriTia.Services;

namespace ZalriTia.Views;

/// <summary>
/// Customer CSV import: file, column mapping per customer field, preview and import.
/// </summary>
public partial class CustomerCsvImportView : UserControl
{
    public CustomerCsvImportView() => InitializeComponent();
}

/// <summary>Shows the text of a language key that arrives as a bound value (a field's LabelKey).</summary>
public sealed class ResourceKeyTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => LanguageManager.GetString(value as string ?? "");

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

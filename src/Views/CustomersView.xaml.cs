using System.Windows;
using System.Windows.Controls;
using ZalriTia.Services;
using ZalriTia.ViewModels;

namespace ZalriTia.Views;

/// <summary>
/// Customer master data. The CSV import opens in its own window; after an import the list
/// reloads.
/// </summary>
public partial class CustomersView : UserControl
{
    public CustomersView() => InitializeComponent();

    private void ImportCsv_Click(object sender, RoutedEventArgs e)
    {
        var import = new CustomerCsvImportViewModel();
        import.ImportCompleted += (_, _) => (DataContext as CustomersViewModel)?.Load();
        new Window
        {
            Title = LanguageManager.GetString("CustomerImportWindowTitle"),
            Content = new CustomerCsvImportView { DataContext = import },
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 820,
            Height = 640
        }.ShowDialog();
    }
}

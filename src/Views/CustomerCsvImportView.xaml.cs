using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>
/// Customer CSV import: file, column mapping per customer field, preview and import.
/// </summary>
public partial class CustomerCsvImportView : UserControl
{
    public CustomerCsvImportView() => InitializeComponent();
}

using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>
/// Order confirmations: list, workflow fields, document texts and item descriptions, PDF, e-mail
/// and billing documents.
/// </summary>
public partial class SalesOrdersView : UserControl
{
    public SalesOrdersView() => InitializeComponent();
}

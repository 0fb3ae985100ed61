using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>
/// Contact people per customer: customers, the selected customer's contacts and the contact form.
/// </summary>
public partial class CustomerContactsView : UserControl
{
    public CustomerContactsView() => InitializeComponent();
}

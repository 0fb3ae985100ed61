using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>
/// One customer's file: search and choice, then contacts, customer projects (editable), e-mail
/// history, offers, orders, invoices and payment documents.
/// </summary>
public partial class CustomerFileView : UserControl
{
    public CustomerFileView() => InitializeComponent();
}

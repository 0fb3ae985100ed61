/*
 * Code-behind for the CRM view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class CrmView : UserControl
{
    public CrmView() => InitializeComponent();
}

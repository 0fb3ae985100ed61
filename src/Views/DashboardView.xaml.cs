/*
 * Code-behind for the dashboard; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}

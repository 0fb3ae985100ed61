/*
 * Code-behind for the project centre; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class ProjectCenterView : UserControl
{
    public ProjectCenterView() => InitializeComponent();
}

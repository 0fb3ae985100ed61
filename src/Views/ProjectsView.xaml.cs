/*
 * Code-behind for the projects list; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();
}

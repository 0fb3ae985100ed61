/*
 * Code-behind for the project workspace; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class ProjectWorkspaceView : UserControl
{
    public ProjectWorkspaceView() => InitializeComponent();
}

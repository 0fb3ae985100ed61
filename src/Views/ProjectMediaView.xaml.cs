/*
 * Code-behind for the project media view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class ProjectMediaView : UserControl
{
    public ProjectMediaView() => InitializeComponent();
}

/*
 * Code-behind for the schedule view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class ScheduleView : UserControl
{
    public ScheduleView() => InitializeComponent();
}

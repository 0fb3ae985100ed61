/*
 * Code-behind for the measurements view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ZalriTia.Views;

public partial class MeasurementsView : UserControl
{
    public MeasurementsView() => InitializeComponent();
}

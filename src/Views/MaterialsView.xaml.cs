using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>Materials with their roll widths and stock; DataContext is MaterialsViewModel.</summary>
public partial class MaterialsView : UserControl
{
    public MaterialsView() => InitializeComponent();
}

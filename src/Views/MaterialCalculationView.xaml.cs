using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>Roll-material costing for the current project; DataContext is MaterialCalculationViewModel.</summary>
public partial class MaterialCalculationView : UserControl
{
    public MaterialCalculationView() => InitializeComponent();
}

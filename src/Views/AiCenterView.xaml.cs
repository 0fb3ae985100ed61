using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>Prompt templates and the draft; DataContext is AiCenterViewModel.</summary>
public partial class AiCenterView : UserControl
{
    public AiCenterView() => InitializeComponent();
}

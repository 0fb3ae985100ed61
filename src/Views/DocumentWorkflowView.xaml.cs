using System.Windows.Controls;

namespace ZalriTia.Views;

/// <summary>
/// Billing workflow of one order: design fee, prepayment request, partial invoice, payments,
/// final invoice and the PDF of a document.
/// </summary>
public partial class DocumentWorkflowView : UserControl
{
    public DocumentWorkflowView() => InitializeComponent();
}

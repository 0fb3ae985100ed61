using System.Globalization;
using System.Windows;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Views;

/// <summary>
/// Chooses the billing document for an order: prepayment request, partial invoice or the final
/// invoice draft. The final invoice is offered only while the order has none; the other two need a
/// net amount above zero. The caller reads the choice when the dialog result is true.
/// </summary>
public partial class BillingDocumentChoiceWindow : Window
{
    private readonly AppSettingItem settings = SettingsService.Load();

    public BillingDocumentChoiceWindow(SalesOrder order)
    {
        InitializeComponent();
        OrderText.Text = order.InvoiceSelectionDisplay;
        FinalOption.IsEnabled = !order.HasInvoice;
        // Prefilled like the workflow screen's partial invoice: 30 percent of the order net. No
        // thousands separator, since the French one is a space, which Confirm_Click would refuse.
        AmountBox.Text = MoneyMath.RoundMoney(order.NetAmount * 0.3m).ToString("0.00", LanguageManager.CurrentCulture);
        (order.HasInvoice ? PrepaymentOption : FinalOption).IsChecked = true;
    }

    /// <summary>"Prepayment", "Partial" or "Final".</summary>
    public string SelectedTypeCode { get; private set; } = "Final";
    public string Description { get; private set; } = "";
    public decimal NetAmount { get; private set; }

    private void Option_Checked(object sender, RoutedEventArgs e)
    {
        SelectedTypeCode = PrepaymentOption.IsChecked == true ? "Prepayment" : PartialOption.IsChecked == true ? "Partial" : "Final";
        DetailsPanel.IsEnabled = SelectedTypeCode != "Final";
        DescriptionBox.Text = SelectedTypeCode switch
        {
            "Prepayment" => settings.DefaultPrepaymentText,
            "Partial" => settings.DefaultPartialInvoiceText,
            _ => ""
        };
        ErrorText.Text = "";
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTypeCode != "Final")
        {
            if (!FlexibleNumberConverter.TryNormalize(AmountBox.Text, out var normalized)
                || !decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
                || amount <= 0)
            {
                ErrorText.Text = LanguageManager.GetString("BillingChoiceInvalidAmount");
                return;
            }
            NetAmount = MoneyMath.RoundMoney(amount);
            Description = DescriptionBox.Text.Trim();
        }
        DialogResult = true;
    }
}

using System.Windows;
using Microsoft.Win32;
using ZalriTia.Services;

namespace ZalriTia.Views;

/// <summary>
/// Shown at start while the licence grants no write access: the licence's state, import of a
/// licence file and the subscription pages. It closes by itself once an import is accepted.
/// </summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        ShowLicense();
    }

    private void ShowLicense()
    {
        var license = LicenseService.GetCurrentLicense();
        StatusValue.Text = license.StatusText;
        PlanValue.Text = license.Plan;
        ValidUntilValue.Text = license.ValidUntil.ToString("d", LanguageManager.CurrentCulture);
        InstallationIdValue.Text = license.InstallationId;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = LanguageManager.GetString("LicenseWindowFileFilter") };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // ImportLicense accepts only an active, genuine licence and throws for anything else.
            LicenseService.ImportLicense(dialog.FileName);
            Close();
        }
        catch (Exception exception)
        {
            MessageText.Text = LanguageManager.Format("LicenseWindowImportRefused", exception.Message);
        }
    }

    private void BuyMonthly_Click(object sender, RoutedEventArgs e) => OpenPage(SubscriptionPaymentService.OpenMonthlySubscriptionPage);

    private void BuyYearly_Click(object sender, RoutedEventArgs e) => OpenPage(SubscriptionPaymentService.OpenYearlySubscriptionPage);

    private void OpenPage(Action open)
    {
        try
        {
            open();
        }
        catch (Exception exception)
        {
            MessageText.Text = exception.Message;
        }
    }
}

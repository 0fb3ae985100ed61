/*
 * Opens subscription checkout pages in the user's default browser. The Create methods only build
 * start info that hands the URL to the shell. The Open methods run the demo-mode check first and
 * then start the process.
 */
using System.Diagnostics;

namespace ZalriTia.Services;

public static class SubscriptionPaymentService
{
    public static ProcessStartInfo CreateBrowserStartInfo(string url)
    {
        // UseShellExecute lets the operating system open the URL with its registered browser
        // instead of treating it as an executable.
        return new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        };
    }

    public static ProcessStartInfo CreateMonthlyBrowserStartInfo()
    {
        return CreateBrowserStartInfo("https://buy.stripe.com/MONTHLY_PAYMENT_LINK_PLACEHOLDER");
    }

    public static ProcessStartInfo CreateYearlyBrowserStartInfo()
    {
        return CreateBrowserStartInfo("https://buy.stripe.com/YEARLY_PAYMENT_LINK_PLACEHOLDER");
    }

    public static void OpenMonthlySubscriptionPage()
    {
        OpenSubscriptionPage(CreateMonthlyBrowserStartInfo());
    }

    public static void OpenYearlySubscriptionPage()
    {
        OpenSubscriptionPage(CreateYearlyBrowserStartInfo());
    }

    private static void OpenSubscriptionPage(ProcessStartInfo startInfo)
    {
        // Process.Start is reached only if this check returns normally.
        DemoModeService.EnsureExternalActionAllowed();
        Process.Start(startInfo);
    }
}

using System.Windows;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Views;

/// <summary>
/// First-run choice of the trade and of the starter catalogue. Closing without OK leaves setup
/// undone, so it is offered again on the next start.
/// </summary>
public partial class InitialSetupWindow : Window
{
    private readonly AppSettingItem settings;

    public InitialSetupWindow(AppSettingItem settings)
    {
        InitializeComponent();
        this.settings = settings;
        ProfileList.ItemsSource = IndustryProfileService.Profiles;
        ProfileList.SelectedIndex = 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileList.SelectedItem is not IndustryProfile profile) return;
        IndustryProfileService.CompleteInitialSetup(settings, profile, SeedCatalog.IsChecked == true);
        DialogResult = true;
    }
}

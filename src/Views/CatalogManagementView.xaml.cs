using System.Windows;
using System.Windows.Controls;
using ZalriTia.Models;
using ZalriTia.ViewModels;

namespace ZalriTia.Views;

/// <summary>Catalogue tree, table and form; DataContext is CatalogManagementViewModel.</summary>
public partial class CatalogManagementView : UserControl
{
    public CatalogManagementView() => InitializeComponent();

    /// <summary>A TreeView selection cannot be bound, so it is handed to the ViewModel here.</summary>
    private void CatalogTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is CatalogTreeNode node && DataContext is CatalogManagementViewModel viewModel)
            viewModel.ApplyCatalogTreeFilter(node);
    }
}

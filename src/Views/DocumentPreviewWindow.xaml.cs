using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZalriTia.Services;

namespace ZalriTia.Views;

/// <summary>
/// Shows every page of a PDF as an image rendered into a temporary folder, which is removed when
/// the window closes. With allowSave the user can save a copy; the dialog result is then true.
/// </summary>
public partial class DocumentPreviewWindow : Window
{
    private readonly string pdfPath;

    public DocumentPreviewWindow(string pdfPath, bool allowSave)
    {
        InitializeComponent();
        this.pdfPath = pdfPath;
        SaveButton.Visibility = allowSave ? Visibility.Visible : Visibility.Collapsed;
        var folder = Directory.CreateTempSubdirectory("zalritia-preview-").FullName;
        Closed += (_, _) => { try { Directory.Delete(folder, true); } catch (IOException) { } };
        var pages = new List<BitmapImage>();
        var pageCount = PdfPreviewRenderService.GetPageCount(pdfPath);
        for (var index = 0; index < pageCount; index++)
        {
            var png = Path.Combine(folder, $"page-{index + 1}.png");
            PdfPreviewRenderService.RenderPage(pdfPath, png, index, 1190);
            // The file is read at once, so the folder can be deleted while the images show.
            pages.Add(ImageFileConverter.Load(png));
        }
        Pages.ItemsSource = pages;
    }

    private void SaveCopy(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = Path.GetFileName(pdfPath), Filter = "PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog(this) != true) return;
        File.Copy(pdfPath, dialog.FileName, true);
        DialogResult = true;
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
}

/*
 * Opens a PDF preview as a modal dialog owned by the main window and reports whether it closed
 * with a true result.
 */
using System.Windows;
using ZalriTia.Views;

namespace ZalriTia.Services;

public static class DocumentPreviewService
{
    public static bool Show(string pdfPath, bool allowSave = false)
    {
        var view = new DocumentPreviewWindow(pdfPath, allowSave)
        {
            Owner = Application.Current?.MainWindow
        };
        return view.ShowDialog() == true;
    }
}

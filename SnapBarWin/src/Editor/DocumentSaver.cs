using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SnapBar.Core;

namespace SnapBar.Win.Editor;

/// <summary>
/// The editor's Save: the flattened image as PNG, or as a one-page PDF through
/// <see cref="PdfSupport.Export"/>, with the editable project written beside it under the same
/// stem. SaveFolder's Recent list relies on that pairing to hide a project's own PNG or PDF.
/// </summary>
public static class DocumentSaver
{
    /// <summary>True once both files are written; false on cancel or a write error.</summary>
    public static bool Save(BitmapSource rendered, EditorModel model, Window owner)
    {
        var dialog = new SaveFileDialog
        {
            FileName = ImageUtils.DefaultFileName(),
            DefaultExt = ".png",
            Filter = "PNG image (*.png)|*.png|PDF document (*.pdf)|*.pdf",
            InitialDirectory = SaveFolder.Path,
        };
        if (dialog.ShowDialog(owner) != true) return false;

        try
        {
            // The PDF filter or a typed .pdf name exports PDF; the default name ends in .png, so
            // the PDF filter swaps the extension.
            var pdf = dialog.FilterIndex == 2 || Path.GetExtension(dialog.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            var path = pdf ? Path.ChangeExtension(dialog.FileName, ".pdf") : dialog.FileName;
            if (pdf)
                PdfSupport.Export(rendered, path);
            else
                File.WriteAllBytes(path, ImageUtils.PngData(rendered));
            File.WriteAllBytes(Path.ChangeExtension(path, ProjectIO.FileExtension),
                ProjectIO.Save(ImageUtils.PngData(model.BaseImage), model.Annotations));
            model.MarkSaved();
            return true;
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "SnapshotBar", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}

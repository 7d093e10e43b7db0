/*
 * App keeps a pointer to the reference strip of the open image dialog. The strip's browse and
 * remove handlers set that pointer to themselves before calling App's handlers, and those handlers
 * then reach the strip's dialog state through the members below. Every member here dereferences
 * the pointer with `!`, so it must run only after a strip has installed itself. Thumbnails are
 * decoded small and fail soft.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using EvlaVo.Models;
using Serilog;
using Windows.Storage;

namespace EvlaVo;

public partial class App
{
    // The reference strip of the open image dialog; App's browse and remove handlers act on its list.
    private ReferenceStripState? _referenceStrip;

    /// <summary>
    /// Returns the dialog state's own list rather than a copy, so adds and removes made through it
    /// change the dialog's selection.
    /// </summary>
    private List<ReferenceImageSelection> pendingReferences => _referenceStrip!.dialogState.pendingReferences;

    /// <summary>
    /// The error comes back through `out` whether or not it is logged; passing `logRejections`
    /// false lets a caller try many paths without a log line for each.
    /// </summary>
    private bool AcceptReferenceImagePath(string path, ReferenceImageOrigin origin, out string? error, bool logRejections = true)
    {
        var accepted = _referenceStrip!.dialogState.TryAddReference(path, origin, out error);
        if (!accepted && logRejections) Log.Information("Reference image not added: {Reason}", error);
        return accepted;
    }

    private void RenderReferenceStrip(string? note) => _referenceStrip!.RenderReferenceStrip(note);

    private void RejectReferenceAttach(string? error) => _referenceStrip!.ShowReferenceNote(error);

    private sealed partial class ReferenceStripState
    {
        internal void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            var app = (App)Current;
            // The strip that raised the click becomes the one App's handler acts on, so the list
            // it edits is this strip's.
            app._referenceStrip = this;
            app.OnAddReferenceImagesClick(sender, e);
        }

        internal void RemoveReference(ReferenceImageSelection selection)
        {
            var app = (App)Current;
            // Same hand-over as browse, so the removal hits this strip's list.
            app._referenceStrip = this;
            app.OnRemoveReference(selection);
        }

        // A thumbnail that can't be read leaves the tile blank rather than failing the dialog.
        private static async Task<ImageSource?> LoadThumbnailSourceAsync(string path)
        {
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(path);
                using var stream = await file.OpenReadAsync();
                // Decoding at 128 pixels wide keeps a large photo from being decoded at full size
                // just for a tile; the height follows the image's aspect ratio.
                var bitmap = new BitmapImage { DecodePixelWidth = 128 };
                await bitmap.SetSourceAsync(stream);
                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Reference thumbnail not loaded");
                return null;
            }
        }
    }
}

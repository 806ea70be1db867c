using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MeltaTix.App.Services;

/// <summary>
/// Sets the clipboard with a retry: another app holding it for a moment is the usual cause of
/// SetDataObject failing with CLIPBRD_E_CANT_OPEN.
/// </summary>
internal static class ClipboardHelper
{
    public static bool TrySetText(string text)
    {
        // Empty text leaves the clipboard untouched and reports failure.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // At most 10 tries 25 ms apart, about a quarter second in all. Only COMException is
        // retried, and other exceptions reach the caller.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), copy: true);
                return true;
            }
            catch (COMException)
            {
                Thread.Sleep(25);
            }
        }
        return false;
    }

    /// <summary>
    /// Put a picture on the clipboard. The bitmap and the PNG bytes go in together so apps that
    /// read PNG keep the screenshot's alpha channel.
    /// </summary>
    public static bool TrySetImage(BitmapSource image, byte[]? png = null)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                var data = new DataObject();
                data.SetImage(image);
                if (png is not null)
                {
                    // The PNG bytes go in under their own format name unconverted, next to the
                    // bitmap set above.
                    data.SetData("PNG", new MemoryStream(png), autoConvert: false);
                }
                // copy: true keeps the data on the clipboard after this app exits.
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (COMException)
            {
                Thread.Sleep(25);
            }
        }
        return false;
    }
}

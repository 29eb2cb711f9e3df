using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>Thin wrapper so <see cref="BitmapImage"/>'s concrete download-complete event is
/// reached through the interface rather than the type directly.</summary>
public sealed class BitmapIconImage : IProductIconImage
{
    private readonly BitmapImage Bitmap;

    public BitmapIconImage(Uri uri, int decodePixelWidth)
    {
        Bitmap = new BitmapImage();
        // Failure handlers are attached before EndInit so failures raised during initialisation
        // are still reported.
        Bitmap.DownloadFailed += OnBitmapFailed;
        Bitmap.DecodeFailed   += OnBitmapDecodeFailed;
        Bitmap.BeginInit();
        Bitmap.UriSource = uri;
        Bitmap.CacheOption = BitmapCacheOption.Default;
        // Decoding straight to the target width avoids holding a full-resolution bitmap in memory.
        Bitmap.DecodePixelWidth = decodePixelWidth; // decode once to the final size
        Bitmap.EndInit();

        // A cache hit decodes synchronously before EndInit returns, so DownloadCompleted may
        // never fire - always check IsDownloading and only subscribe when there's actually a
        // download left to wait on.
        if (Bitmap.IsDownloading)
            Bitmap.DownloadCompleted += OnBitmapDownloadCompleted;
    }

    public ImageSource Source => Bitmap;
    public bool IsDownloading => Bitmap.IsDownloading;

    public event EventHandler DownloadCompleted;
    public event EventHandler DownloadFailed;
    public event EventHandler DecodeFailed;

    /// <summary>
    /// The exception details are dropped; subscribers learn only that the download failed.
    /// </summary>
    private void OnBitmapFailed(object sender, ExceptionEventArgs e)
        => DownloadFailed?.Invoke(this, EventArgs.Empty);

    private void OnBitmapDecodeFailed(object sender, ExceptionEventArgs e)
        => DecodeFailed?.Invoke(this, EventArgs.Empty);

    private void OnBitmapDownloadCompleted(object sender, EventArgs e)
        => DownloadCompleted?.Invoke(this, EventArgs.Empty);
}

using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Product artwork for shell surfaces: a themed placeholder glyph shows until the remote image
/// has loaded. If the download or the decode fails the glyph stays, so no surface renders a
/// broken-image icon. The image is requested at twice the display size.
/// </summary>
public sealed class ProductIcon : INotifyPropertyChanged
{
    /// <summary>
    /// Replaces the real resolver — tests substitute a download-free factory.
    /// Null falls back to the default resolver.
    /// </summary>
    public static Func<Uri, int, IProductIconImage>? ImageFactory { get; set; }

    private readonly int _displaySize;

    /// <summary>Product artwork URL, when this icon is URL-backed.</summary>
    public string? Url { get; }

    /// <summary>
    /// Gateway and castle scheme URIs go through the disk cache. Every other scheme loads as a
    /// plain bitmap.
    /// </summary>
    private static readonly Func<Uri, int, IProductIconImage> DefaultImageFactory =
        (uri, displaySize) => uri.Scheme == GatewayProductIconUrlResolver.GatewayScheme
            || uri.Scheme == GatewayProductIconUrlResolver.CastleScheme
                ? new CachedIconImage(uri, displaySize, IconDiskCache.Default)
                : new BitmapIconImage(uri, displaySize);

    public ProductIcon(string? url, int displaySize)
    {
        Url = url;
        // Requests artwork at twice the display size, so a 32-unit icon asks the factory for 64.
        _displaySize = displaySize * 2;
    }

    /// <summary>An icon whose artwork is already materialized: row recreation can transfer it without creating another download.</summary>
    public ProductIcon(ImageSource? image)
    {
        Url = null;
        _image = image;
        _resolved = true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private ImageSource? _image;
    private bool _resolved;
    private bool _loadFailed;
    private bool _downloading;

    public ImageSource? Image
    {
        get
        {
            if (_resolved)
            {
                return _image;
            }

            // Set before any work so resolution runs at most once. An invalid URL or a throwing
            // factory leaves _image null on every later read.
            _resolved = true;
            if (string.IsNullOrWhiteSpace(Url) || !Uri.TryCreate(Url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            try
            {
                var credentialImage = (ImageFactory ?? DefaultImageFactory)(uri, _displaySize);
                // DownloadCompleted is only wired while the download is pending. An already-loaded
                // image is taken synchronously below.
                if (credentialImage.IsDownloading)
                {
                    _downloading = true;
                    credentialImage.DownloadCompleted += (_, _) =>
                    {
                        _image = credentialImage.Source;
                        NotifyLoaded();
                    };
                }
                credentialImage.DownloadFailed += (_, _) => NotifyFailed();
                credentialImage.DecodeFailed += (_, _) => NotifyFailed();
                if (!credentialImage.IsDownloading)
                {
                    _image = credentialImage.Source;
                    if (_image is null)
                    {
                        NotifyFailed();
                    }
                    else
                    {
                        NotifyLoaded();
                    }
                }
                else
                {
                    // The partial Source is kept, but ImageVisibility stays collapsed while
                    // _downloading is set, so the glyph shows until completion.
                    _image = credentialImage.Source;
                }
            }
            catch (Exception exception)
            {
                // A factory failure leaves Image null, so the glyph stays.
                Infrastructure.Diagnostics.FailureFunnel.Record(exception, nameof(Image), "ProductIcon");
                _image = null;
            }

            return _image;
        }
    }

    /// <summary>
    /// This reads Image, so binding only to visibility still starts the load.
    /// </summary>
    public Visibility ImageVisibility =>
        Image is not null && !_loadFailed && !_downloading ? Visibility.Visible : Visibility.Collapsed;

    public Visibility GlyphVisibility =>
        ImageVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private void NotifyLoaded()
    {
        _downloading = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlyphVisibility)));
    }

    /// <summary>
    /// Image is not re-raised. _loadFailed is never cleared, so the glyph stays for this instance's
    /// lifetime.
    /// </summary>
    private void NotifyFailed()
    {
        _downloading = false;
        _loadFailed = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlyphVisibility)));
    }
}

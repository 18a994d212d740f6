/*
 * Shows an image from a URL inside a rounded skeleton, sharing bitmaps across all instances
 * through a static cache bounded to 400 entries. Setting Url calls Show. Show either reuses a
 * cached bitmap that already has pixels, or attaches to a pending or new bitmap and fades it in
 * when ImageOpened fires. A new bitmap is read from the offline copy when OfflineImages has one,
 * and from the address otherwise.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Gardanor.Theme;
using Gardanor.Downloads;

namespace Gardanor.Components;

// A remote image over a skeleton background:
//   loading  → the image stays transparent and slightly scaled up
//   ready    → the image fades in and scales back to normal size
//   cached   → an already decoded bitmap is shown at full opacity right away
public sealed partial class RemoteImage : Grid
{
    private string url;
    private readonly Image image = new Image
    {
        Opacity = 0,
        Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly ScaleTransform scale = new ScaleTransform();
    /// <summary>
    /// Cache and Order stay in step: every key added to Cache is appended to Order, and eviction
    /// removes it from both. Each key appears in Order once, because Remember runs only for keys
    /// missing from Cache.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Cache = new Dictionary<string, BitmapImage>();
    private static readonly LinkedList<string> Order = new LinkedList<string>();
    private const int CacheSize = 400;

    public RemoteImage(string url = null, double radius = 8)
    {
        Background = Tokens.Brush("Skeleton");
        CornerRadius = new CornerRadius(radius);
        image.RenderTransform = scale;
        image.RenderTransformOrigin = new global::Windows.Foundation.Point(.5, .5);
        Children.Add(image);
        // The background is reassigned on theme change and on load, so the skeleton follows the
        // element's current theme.
        ActualThemeChanged += (_, _) => Background = Tokens.ThemeBrush(this, "Skeleton");
        Loaded += (_, _) => Background = Tokens.ThemeBrush(this, "Skeleton");
        Url = url;
    }

    public double Radius { set => CornerRadius = new CornerRadius(value); }

    public string Url
    {
        get => url;
        set
        {
            // Setting the same URL again is ignored, so the fade does not restart.
            if (value == url) return;
            url = value;
            Show(value);
        }
    }

    public bool Zoomed { set => Motion.Zoom(scale, value); }

    private void Show(string next)
    {
        if (next == null || !Uri.TryCreate(next, UriKind.Absolute, out Uri uri))
        {
            image.Source = null;
            image.Opacity = 0;
            return;
        }
        // PixelWidth > 0 means the bitmap has decoded. A cached bitmap that is still loading falls
        // through and waits for ImageOpened, just like a new one.
        if (Cache.TryGetValue(next, out BitmapImage cached) && cached.PixelWidth > 0)
        {
            image.Source = cached;
            image.Opacity = 1;
            scale.ScaleX = scale.ScaleY = 1;
            return;
        }
        BitmapImage bitmap = cached ?? Bitmap(next, uri);
        if (cached == null) Remember(next, bitmap);
        image.Opacity = 0;
        scale.ScaleX = scale.ScaleY = Motion.Reduced ? 1 : 1.015;
        bitmap.ImageOpened += Opened;
        image.Source = bitmap;
        return;

        void Opened(object sender, RoutedEventArgs e)
        {
            bitmap.ImageOpened -= Opened;
            // The handler is removed first either way. If Url changed while loading, the late
            // bitmap is not faded in.
            if (this.url != next) return;
            Motion.Fade(image, 1, Motion.Reduced ? Motion.Fast : Motion.ImageIn);
            Motion.Zoom(scale, false);
        }
    }

    private static BitmapImage Bitmap(string url, Uri uri)
    {
        // With an offline copy, the bitmap is returned before FromDisk finishes reading it.
        string path = OfflineImages.Cached(url);
        if (path == null) return new BitmapImage(uri);
        BitmapImage bitmap = new BitmapImage();
        FromDisk(bitmap, path, uri);
        return bitmap;
    }

    private static async void FromDisk(BitmapImage bitmap, string path, Uri uri)
    {
        try
        {
            // Falls back to the remote address when the offline copy cannot be read.
            using (FileStream stream = File.OpenRead(path))
                await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
        }
        catch (Exception) { bitmap.UriSource = uri; }
    }

    private static void Remember(string key, BitmapImage bitmap)
    {
        Cache[key] = bitmap;
        Order.AddLast(key);
        // Evicts the oldest-added key first: with 400 entries, adding a 401st removes the first
        // key inserted. Lookups never move keys, so the order is by insertion, not by use.
        while (Order.Count > CacheSize)
        {
            Cache.Remove(Order.First.Value);
            Order.RemoveFirst();
        }
    }
}

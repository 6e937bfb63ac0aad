using System.Windows.Media.Imaging;

namespace BelsaLor.App;

/// <summary>
/// The tray icon files, found by their pack URI so they work both under `dotnet` (the
/// file sits beside the DLL) and inside the single .exe (the resource is in the
/// assembly). The window itself uses their 64 by 64 frame.
/// </summary>
internal static class IconAssets
{
    private const int WindowFramePx = 64;

    /// <summary>Frame decoding walks the whole file, so each one is kept.</summary>
    private static readonly Dictionary<TrayIconKind, BitmapFrame?> Cache = new();

    /// <summary>The asset file base name for a tray icon kind.</summary>
    internal static string NameFor(TrayIconKind kind) => kind switch
    {
        TrayIconKind.Healthy => $"{Product.Current.TrayIconPrefix}-healthy",
        TrayIconKind.Warning => $"{Product.Current.TrayIconPrefix}-warning",
        TrayIconKind.Problem => $"{Product.Current.TrayIconPrefix}-problem",
        _ => $"{Product.Current.TrayIconPrefix}-idle",
    };

    /// <summary>The asset pack URI for a tray icon kind.</summary>
    internal static Uri UriFor(TrayIconKind kind)
        => new($"pack://application:,,,/BelsaLor.Ui;component/Assets/{NameFor(kind)}.ico", UriKind.Absolute);

    /// <summary>
    /// The frame of an icon file closest to 64 by 64, frozen so the window can use it
    /// from any thread and a new one is not decoded every few seconds. Null when it
    /// cannot be read, which leaves the icon Windows already chose.
    /// </summary>
    internal static BitmapFrame? WindowImage(TrayIconKind kind)
    {
        // A kind whose file could not be read is cached as null too, so a missing icon is not
        // retried on every refresh.
        if (Cache.TryGetValue(kind, out var cached))
        {
            return cached;
        }

        BitmapFrame? chosen = null;
        try
        {
            // OnLoad reads the whole file now and releases the stream. Of two frames equally far
            // from 64, for example 48 and 80 wide, the one listed first in the file wins.
            chosen = BitmapDecoder
                .Create(UriFor(kind), BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
                .Frames
                .OrderBy(f => Math.Abs(f.PixelWidth - WindowFramePx))
                .FirstOrDefault();
            // Freezing makes the frame read-only, so one cached instance can be shared across
            // refreshes and threads.
            if (chosen is not null && chosen.CanFreeze)
            {
                chosen.Freeze();
            }
        }
        catch
        {
            chosen = null;
        }

        // Not locked: the window calls this on the UI thread only.
        Cache[kind] = chosen;
        return chosen;
    }
}

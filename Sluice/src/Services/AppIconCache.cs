/*
 * Program icons for the rows and popups: read once per path from the executable's own icon,
 * turned into a bitmap on the UI thread, and kept for the rest of the run. A path with no readable
 * icon gives null, and the caller shows its initials or glyph instead.
 */
using System.Collections.Concurrent;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Sluice.Services;

public static class AppIconCache
{
    private static readonly ConcurrentDictionary<string, Task<ImageSource?>> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Must be called on the UI thread: the bitmap is created there.</summary>
    public static Task<ImageSource?> GetAsync(string exePath) => Cache.GetOrAdd(exePath, LoadAsync);

    private static async Task<ImageSource?> LoadAsync(string exePath)
    {
        var png = await Task.Run(() =>
        {
            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (icon is null) return null;
                using var bitmap = icon.ToBitmap();
                using var stream = new MemoryStream();
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
            catch (Exception) { return null; }
        });
        if (png is null) return null;
        var image = new BitmapImage();
        using var source = new MemoryStream(png);
        await image.SetSourceAsync(source.AsRandomAccessStream());
        return image;
    }
}

/*
 * Turns a ChatMessage into an image, using its thumbnail Base64 before the full image and decoding
 * at 560 pixels wide. Results go into a static cache keyed by the Base64 text, so repeated
 * bindings skip decoding. Messages with no image text, or with data that cannot be decoded, yield
 * UnsetValue.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Converters;

public class ChatImageConverter : IValueConverter
{
    private const int MaxCacheItems = 300;

    /// <summary>
    /// The cache is static, so every converter instance shares it; each key is the whole Base64
    /// string.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ChatMessage msg)
        {
            var base64 = !string.IsNullOrEmpty(msg.ImageThumbBase64)
                ? msg.ImageThumbBase64
                : msg.ImageBase64;
            if (!string.IsNullOrEmpty(base64))
            {
                if (Cache.TryGetValue(base64, out var cachedSrc))
                    return cachedSrc;

                try
                {
                    var bytes = System.Convert.FromBase64String(base64);
                    using var ms = new MemoryStream(bytes);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the width is given, so the height scales in proportion and the decoded
                    // size stays limited.
                    bitmap.DecodePixelWidth = 560;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    ImageSource src = bitmap;
                    if (bitmap.Format == PixelFormats.Bgra32 || bitmap.Format == PixelFormats.Pbgra32)
                    {
                        try
                        {
                            var opaque = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr32, null, 0);
                            opaque.Freeze();
                            src = opaque;
                        }
                        catch { }
                    }

                    // With 300 entries, a miss adds the 301st; the next miss clears everything
                    // before adding, so the cache swings between 1 and 301 entries. Failed decodes
                    // are never cached and are retried on every call.
                    if (Cache.Count > MaxCacheItems) Cache.Clear();
                    Cache[base64] = src;
                    return src;
                }
                catch
                {
                    // If conversion fails, just ignore
                }
            }
        }
        return DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

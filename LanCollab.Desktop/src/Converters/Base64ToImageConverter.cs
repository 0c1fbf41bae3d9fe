/*
 * Decodes a Base64 string into a frozen bitmap for one-way bindings, and turns Bgra32 or Pbgra32
 * images into opaque Bgr32. Input that is not a string, is blank or cannot be decoded yields
 * UnsetValue, so the binding falls back to its own default.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LanCollab.Desktop.Converters;

public class Base64ToImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string base64 && !string.IsNullOrWhiteSpace(base64))
        {
            try
            {
                var bytes = System.Convert.FromBase64String(base64);
                using var ms = new MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream at
                // the end of the scope does not break the image.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable and usable from threads other than the one
                // that created it.
                bitmap.Freeze();

                if (bitmap.Format == System.Windows.Media.PixelFormats.Bgra32 ||
                    bitmap.Format == System.Windows.Media.PixelFormats.Pbgra32)
                {
                    // If the Bgr32 conversion throws, the bitmap with its alpha channel is
                    // returned unchanged.
                    try
                    {
                        var opaque = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                            bitmap, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                        opaque.Freeze();
                        return opaque;
                    }
                    catch { }
                }

                return bitmap;
            }
            catch
            {
                // If conversion fails, just return Unset
            }
        }
        return DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

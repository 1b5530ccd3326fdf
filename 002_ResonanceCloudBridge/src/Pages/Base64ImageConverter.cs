/*
 * Decodes a base64 string into a frozen BitmapImage for an Image binding; converting back throws.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ResonanceCloudBridge.Pages
{
    /// <summary>
    /// Shows a picture stored as base64 (ExamsData.RawData, a JPEG) in an Image.
    /// </summary>
    public class Base64ImageConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string or empty value yields null, so the Image stays blank; invalid base64
            // makes FromBase64String throw FormatException.
            if (value is not string base64 || base64.Length == 0)
            {
                return null;
            }

            BitmapImage image = new();
            image.BeginInit();
            image.StreamSource = new MemoryStream(System.Convert.FromBase64String(base64));
            // OnLoad decodes the whole stream during EndInit, and Freeze then lets the image be
            // used from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();

            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

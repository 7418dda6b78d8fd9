// Stand-in for Silverlight's System.Windows types the library names: Visibility, IValueConverter,
// and Point, FrameworkElement and ScaleTransform (named only in IFrameDisplayer's signatures).
using System.Globalization;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class FrameworkElement
    {
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.Windows.Media
{
    public class ScaleTransform
    {
    }
}

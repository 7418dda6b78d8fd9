/*
 * Maps true to Visible and false to Collapsed, and maps Visible back to true.
 */
namespace CydaTra.Utils
{
    public class VisibilityConverter: System.Windows.Data.IValueConverter
    {
        #region Implementation of IValueConverter
        
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or a non-bool value throws on the unboxing cast.
            return (bool)value == false ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
        
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value other than Visible converts back to false.
            return (System.Windows.Visibility)value == System.Windows.Visibility.Visible;
        }
        
        #endregion
    }
}

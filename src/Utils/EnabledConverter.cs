/*
 * Turns a channel into an enabled flag: true only when the value is a ChannelDescription with
 * archiving enabled and archive allowed, and false for anything else, including null.
 */
namespace CydaTra.Utils
{
    public class EnabledConverter: System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var channel = value as CydaTra.ConfigObjects.ChannelDescription;
            return channel != null && (channel.IsArchivingEnabled && channel.AllowedArchive);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns a new plain object, not a channel or a flag.
            return new object();
        }
    }
}

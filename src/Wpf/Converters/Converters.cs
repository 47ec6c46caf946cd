/*
 * Maps a boolean binding value to one of two settable brushes, and inverts booleans for bindings
 * in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Plugin.App.Wpf.Converters
{
    public class BooleanToBrushConverter : IValueConverter
    {
        public Brush FreeBrush { get; set; }
        public Brush OccupiedBrush { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true selects FreeBrush; false, null or a non-bool falls to
            // OccupiedBrush, and an unset brush becomes Transparent.
            if (value is bool b && b)
            {
                return FreeBrush ?? Brushes.Transparent;
            }
            return OccupiedBrush ?? Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool boolValue && boolValue);
        /// <summary>
        /// Yields true only for a boxed false; null or non-bool input gives false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool boolValue && !boolValue;
    }
}

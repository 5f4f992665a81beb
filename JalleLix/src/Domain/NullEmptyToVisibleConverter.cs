using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalleLix.Domain
{
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class NullEmptyToVisibleConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Converts the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only null and the empty string collapse. Whitespace-only strings, zero and empty
            // collections all stay visible.
            return value == null || (value is string text && string.IsNullOrEmpty(text)) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Converts the back.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}

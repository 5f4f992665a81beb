using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalleLix.Domain
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BooleanToVisibleConverter : IValueConverter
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

            // By default, true maps to Visible. A parameter of "False" inverts the mapping.
            bool visibleValue = true;

            string boolparam = parameter as string;
            if (boolparam != null)
            {
                // An unparseable parameter makes TryParse set visibleValue to false, so "yes" behaves
                // like "False".
                bool.TryParse(boolparam, out visibleValue);
            }
            // Any value that is not a bool, null included, always collapses.
            return value is bool boolValue && boolValue == visibleValue ? Visibility.Visible : Visibility.Collapsed;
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

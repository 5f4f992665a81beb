using System;
using System.Globalization;
using System.Windows.Data;

namespace JalleLix.Domain
{
    /// <summary>
    /// A converter that simply inverts the boolean value used to drive it, requires that
    /// the source binding be convertable to a boolean type
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InvertBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary> Converts. </summary>
        /// <param name="value">     The value produced by the binding source.</param>
        /// <param name="targetType">Type of the target property, as a type reference
        ///                          (System.Type for Microsoft .NET, a TypeReference
        ///                          in Microsoft Silverlight).</param>
        /// <param name="parameter"> The converter parameter to use. </param>
        /// <param name="culture">   The culture to use in the converter. </param>
        /// <returns> A converted value. </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing throws NullReferenceException for null and InvalidCastException for any
            // non-bool. The source must therefore be an actual bool, and a nullable bool with no
            // value arrives as null.
            return !(bool) value;
        }

        /// <summary> Converts a value back. </summary>
        /// <param name="value">     The value produced by the binding source.</param>
        /// <param name="targetType">Type of the target property, as a type reference
        ///                          (System.Type for Microsoft .NET, a TypeReference
        ///                          in Microsoft Silverlight).</param>
        /// <param name="parameter"> The converter parameter to use. </param>
        /// <param name="culture">   The culture to use in the converter. </param>
        /// <returns> The converted value. </returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Inverting is its own inverse, so a two-way binding round-trips through the same
            // operation.
            return !(bool) value;
        }

        #endregion
    }
}

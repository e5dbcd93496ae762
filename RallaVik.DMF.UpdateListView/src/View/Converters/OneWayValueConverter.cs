#region Usings

using System;
using System.Globalization;
using System.Windows.Data;

#endregion

namespace RallaVik.DMF.UpdateListView.View.Converters
{
    /// <summary>
    /// Base for single-value converters used in source-to-target bindings. ConvertBack is not
    /// supported.
    /// </summary>
    public abstract class OneWayValueConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        /// <summary>
		/// Converts a value. 
		/// </summary>
		/// <returns>
		/// A converted value. If the method returns null, the valid null value is used.
		/// </returns>
		/// <param name="value">The value produced by the binding source.</param><param name="targetType">The type of the binding target property.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
		public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

		/// <summary>
		/// Converts a value. 
		/// </summary>
		/// <returns>
		/// A converted value. If the method returns null, the valid null value is used.
		/// </returns>
		/// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Reached only when a binding writes back to its source, as TwoWay does. Keep derived
            // converters on OneWay bindings.
            throw new NotImplementedException();
        }

        #endregion Implementation of IValueConverter
    }
}

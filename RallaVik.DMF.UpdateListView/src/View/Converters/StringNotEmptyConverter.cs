/*
 * Turns a bound value into true when its ToString result has text; null and an empty string give
 * false.
 */
#region Usings

using System;
using System.Globalization;

#endregion

namespace RallaVik.DMF.UpdateListView.View.Converters
{
    public class StringNotEmptyConverter : OneWayValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value);
        }

        /// <summary>
        /// Shared test for subclasses.
        /// </summary>
        protected bool Convert(object value)
        {
            return !string.IsNullOrEmpty(value?.ToString());
        }
    }
}

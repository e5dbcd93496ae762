/*
 * Reuses the inherited text test to show an element only when the bound value's string form is
 * non-empty, collapsing it otherwise.
 */
#region Usings

using System;
using System.Globalization;
using System.Windows;

#endregion

namespace RallaVik.DMF.UpdateListView.View.Converters
{
    public class StringNotEmptyToVisibilityConverter : StringNotEmptyConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

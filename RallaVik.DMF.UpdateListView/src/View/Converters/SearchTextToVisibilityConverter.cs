/*
 * Shows or hides an item by checking it against the split filter words: a match gives Visible,
 * anything else Collapsed.
 */
#region Usings

using System;
using System.Globalization;
using System.Windows;
using RallaVik.DMF.UpdateListView.ViewModels;

#endregion

namespace RallaVik.DMF.UpdateListView.View.Converters
{
	public class SearchTextToVisibilityConverter : OneWayMultiValueConverter
	{
		#region Overrides

		public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// A short array, a wrong type or a null item throws here, which hides the item.
			try
			{
				SelectableSharePointObject selectable = (SelectableSharePointObject)values[0];
				string[] filterParts = (string[])values[1];

				return selectable.PassesFilter(filterParts) ? Visibility.Visible : Visibility.Collapsed;
			}
			catch
			{
				return Visibility.Collapsed;
			}
		}

		#endregion
	}
}

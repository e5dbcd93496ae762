/*
 * Combines multi-binding values into a single boolean, acting as a logical AND.
 */
#region Usings

using System;
using System.Globalization;

#endregion

namespace RallaVik.DMF.UpdateListView.View.Converters
{
	public class MultiBoolConverter : OneWayMultiValueConverter
	{
		#region Overrides

		public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values == null)
			{
				return false;
			}

			foreach (object value in values)
			{
				// Any non-bool value, including null, counts as false; an empty array returns
				// true.
				if (value is bool isTrue && isTrue)
				{
					continue;
				}

				return false;
			}

			return true;
		}

		#endregion
	}
}

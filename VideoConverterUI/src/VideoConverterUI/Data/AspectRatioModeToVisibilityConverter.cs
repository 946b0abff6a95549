/*
 * Shows or collapses an element depending on whether the bound AspectRatioMode equals the mode
 * named in the converter parameter. Negative flips that match, and binding back is ignored.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VideoConverterUI.Data
{
    /// <summary>
    /// Converts AspectRatioMode enum to visibility
    /// </summary>
    public class AspectRatioModeToVisibilityConverter : IValueConverter
    {
        public bool Negative
        {
            get;
            set;
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The != works as an exclusive or: with Negative true, a matching mode collapses and
            // any other mode is visible.
            return ((AspectRatioMode)value == (AspectRatioMode)Enum.Parse(typeof(AspectRatioMode), parameter as string)) != Negative ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Binding.DoNothing leaves the bound source unchanged.
            return Binding.DoNothing;
        }
        #endregion
    }
}

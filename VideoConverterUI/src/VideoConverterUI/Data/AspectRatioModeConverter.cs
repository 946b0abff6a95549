using System;
using System.Windows.Data;

namespace VideoConverterUI.Data
{
    /// <summary>
    /// Converts AspectRatioMode enum to bool
    /// </summary>
    public class AspectRatioModeConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // True when the bound mode matches the enum name passed as the parameter; an unknown
            // name throws.
            return (AspectRatioMode)value == (AspectRatioMode)Enum.Parse(typeof(AspectRatioMode), parameter as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unchecking yields None; checking returns the mode named by the parameter.
            if ((bool)value == false)
                return AspectRatioMode.None;
            else
                return Enum.Parse(typeof(AspectRatioMode), parameter as string);
        }
        #endregion
    }
}

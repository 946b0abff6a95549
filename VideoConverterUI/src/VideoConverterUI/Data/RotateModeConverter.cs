using System;
using System.Windows.Data;

namespace VideoConverterUI.Data
{
    /// <summary>
    /// Converts RotateMode enum to bool
    /// </summary>
    public class RotateModeConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // True when the bound mode equals the enum name given as the parameter; a parameter
            // that is not a valid name throws.
            return (RotateMode)value == (RotateMode)Enum.Parse(typeof(RotateMode), parameter as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unchecking maps to None; checking returns the mode named by the parameter.
            if ((bool)value == false)
                return RotateMode.None;
            else
                return Enum.Parse(typeof(RotateMode), parameter as string);
        }
        #endregion
    }
}

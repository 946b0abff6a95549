/*
 * Returns true when the bound Align equals the Align named by the converter parameter; ConvertBack
 * returns Binding.DoNothing, so the source is never updated.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VideoConverterUI.Data
{
  public class AlignConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return (Align)value == (Align)Enum.Parse(typeof(Align), parameter as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return Binding.DoNothing;
    }
  }
}

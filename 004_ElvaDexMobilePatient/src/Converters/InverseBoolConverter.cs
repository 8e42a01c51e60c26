/*
 * Two XAML value converters. InverseBoolConverter negates a bool in both directions, so a two-way
 * binding round-trips; a null or non-bool value throws on the cast. StringNullOrEmptyBoolConverter
 * gives true only for a string holding a non-whitespace character. It gives false for null, "", "
 * " or a non-string, and it works one way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool) value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool) value;
        }
    }

    public class StringNullOrEmptyBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrWhiteSpace(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

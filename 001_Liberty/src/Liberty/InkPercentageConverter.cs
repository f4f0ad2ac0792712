/*
 * Turns an ink level into display text for a one-way binding: 0 or below gives "Empty", 1 to 9
 * gives "Low", and 42 gives "42%".
 */
using System;
using System.Windows.Data;

namespace Liberty
{
    [ValueConversion(typeof(int), typeof(string))]
    public class InkPercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-int value fails both checks and yields just "%".
            int? ink = value as int?;

            if (ink <= 0 && ink.HasValue)
                return "Empty";
            else if (ink < 10 && ink.HasValue)
                return "Low";
            else 
                return ink.ToString() + "%";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}

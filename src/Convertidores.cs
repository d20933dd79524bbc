using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Punto_de_Venta
{
    /// <summary>true gives false and false gives true, both ways.</summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    /// <summary>A ranking position's colour: gold, silver and bronze for the first three, grey after.</summary>
    public class PosicionColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as int?) switch
        {
            1 => new SolidColorBrush(Color.FromRgb(212, 160, 23)),
            2 => new SolidColorBrush(Color.FromRgb(142, 142, 147)),
            3 => new SolidColorBrush(Color.FromRgb(176, 112, 64)),
            _ => new SolidColorBrush(Color.FromRgb(99, 99, 102)),
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}

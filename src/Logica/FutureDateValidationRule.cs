/*
 * Checks WPF binding input for a date strictly after today, comparing calendar days only.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Punto_de_Venta.Logica
{
    public class FutureDateValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null input becomes an empty string, which fails to parse; the current culture sets
            // the format, not the cultureInfo argument.
            if (!DateTime.TryParse((value ?? "").ToString(), CultureInfo.CurrentCulture,
              DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
              DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
              out DateTime date))
            {
                return new ValidationResult(false, "Invalid date");
            }

            // Time of day is dropped, so today fails and tomorrow passes.
            return date.Date > DateTime.Now.Date ? ValidationResult.ValidResult :
              new ValidationResult(false, "Future date required");
        }
    }
}

/*
 * A WPF binding validation rule that fails with "Field is required." when the value is null, empty
 * or only whitespace.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Punto_de_Venta
{
    public class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return string.IsNullOrWhiteSpace((value ?? "").ToString()) ? new ValidationResult(false, "Field is required.") : ValidationResult.ValidResult;
        }
    }
}

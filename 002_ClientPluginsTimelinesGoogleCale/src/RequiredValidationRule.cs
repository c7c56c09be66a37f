/*
 * Fails a null value or one whose text is empty, with the resource's required-field message; any
 * other value passes as valid.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class RequiredValidationRule : ValidationRule
  {
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      var result = new ValidationResult(true, null);
      if (value == null || value.ToString().Length == 0)
        result = new ValidationResult(false, ClientPluginResources.RequiredFieldMsg);
      return result;
    }
  }
}

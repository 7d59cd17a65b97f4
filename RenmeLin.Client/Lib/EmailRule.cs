/*
 * Validates an email field: null or empty input passes, and any other text must satisfy
 * Utils.IsValidEmail.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Globalization;
using System.Windows.Controls;
using RenmeLin.Client.ViewModel;
using RenmeLin.Client.Ress;
using RenmeLin.Common;
using RenmeLin.Common.Validation;

namespace RenmeLin.Client.Lib {
  public class EmailRule : ValidationRule {

    public string FieldName { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
      string data = value as string;
      string message = string.Empty;

      if (value != null && data.Length > 0 && !Utils.IsValidEmail(data)) {
        message = Strings.InvalidEmailAddress;
      }

      // Sent on every call to registered SignupViewModel recipients, with an empty message when
      // the input is valid, so they can track each field's state.
      Messenger.Default.Send<ValidationObject, SignupViewModel>(new ValidationObject(this.FieldName, message));

      if (message != string.Empty) {
        return new ValidationResult(false, message);
      } else {
        return new ValidationResult(true, null);
      }
    }
  }
}

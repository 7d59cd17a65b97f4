/*
 * Checks that a confirmation field equals the string in Value, using ordinal string comparison, so
 * a difference only in letter case still fails.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Globalization;
using System.Windows.Controls;
using RenmeLin.Client.ViewModel;
using RenmeLin.Client.Ress;
using RenmeLin.Common.Validation;

namespace RenmeLin.Client.Lib {
  public class EmailVerificationRule : ValidationRule {

    public string FieldName { get; set; }

    public string Value { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
      string data = value as string;
      string message = string.Empty;

      // Two nulls count as equal and pass.
      if (Value != data) {
        message = Strings.VerifyEmailDoesntMatch;
      }

      // Sent on every call, with the field name and a message that is empty when the values match,
      // to SignupViewModel recipients.
      Messenger.Default.Send<ValidationObject, SignupViewModel>(new ValidationObject(this.FieldName, message));

      if (message != string.Empty) {
        return new ValidationResult(false, message);
      } else {
        return new ValidationResult(true, null);
      }
    }
  }
}

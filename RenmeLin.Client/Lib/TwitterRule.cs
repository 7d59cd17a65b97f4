/*
 * WPF validation rule for a Twitter user name that also reports each outcome to the sign-up view
 * model through the default messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using RenmeLin.Client.ViewModel;
using RenmeLin.Common.Validation;

namespace RenmeLin.Client.Lib
{
    public class TwitterRule : ValidationRule
    {
        public string FieldName { get; set; }
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var username = (value as string);
            var msg = String.Empty;
            // Null or empty input is valid; otherwise only letters, digits, hyphens and
            // underscores are allowed, so "user_1-a" passes and "user.1" fails.
            if (value != null && username.Length > 0)
            {
                if (!Regex.IsMatch(username, @"^[a-zA-Z0-9-_]+$"))
                {
                    msg = Ress.Strings.IncorrectTwitterID;
                }
            }

            // Sent on every call, with an empty message when valid, so an earlier error for
            // FieldName can be cleared.
            Messenger.Default.Send<ValidationObject, SignupViewModel>(new ValidationObject(FieldName, msg));

            if (msg != string.Empty)
            {
                return new ValidationResult(false, msg);
            }
            return new ValidationResult(true, null);
        }
    }
}

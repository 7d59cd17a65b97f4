/*
 * WPF validation rule that fails on a null or empty value, or on one shorter than RequiredCount
 * when that is non-zero. Every run, pass or fail, sends the field name and its current error to
 * SignupViewModel, with an empty message meaning valid. The field name shown in errors is resolved
 * from the Strings resources when a property of that name exists.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;

using GalaSoft.MvvmLight.Messaging;

using RenmeLin.Common.Validation;
using RenmeLin.Client.Ress;
using RenmeLin.Client.ViewModel;

namespace RenmeLin.Client.Lib
{
    public class RequiredRule : ValidationRule
    {
        public string FieldName { get; set; }
        /// <summary>
        /// Minimum length. A value of 0 turns the length check off.
        /// </summary>
        public int RequiredCount { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var fName = GetFieldName();
            var errorMessage = string.Empty;

            if (value != null)
            {
                // Presence is tested on ToString, so whitespace counts as filled, and the length
                // check runs only on a non-empty value. With RequiredCount 8, "abc" has length 3
                // and gets PasswordStrengthCount.
                if (string.IsNullOrEmpty(value.ToString()))
                {
                    errorMessage = string.Format(Strings.RequiredFieldName, fName);
                }
                else
                {
                    if (RequiredCount != 0)
                    {
                        if (value.ToString().Length < RequiredCount)
                        {
                            errorMessage = Strings.PasswordStrengthCount;
                        }
                    }
                }
            }
            else
            {
                errorMessage = string.Format(Strings.RequiredFieldName, fName);
            }

            // Sent only to recipients of type SignupViewModel, so that view model can track each
            // field's latest result.
            Messenger.Default.Send<ValidationObject, SignupViewModel>(new ValidationObject(fName, errorMessage));

            return errorMessage == string.Empty ?
                new ValidationResult(true, null) :
                new ValidationResult(false, errorMessage);
        }

        /// <summary>
        /// Treats FieldName as a static property name on Strings and returns that property's value.
        /// If there is no such property, or the lookup throws, FieldName itself is returned.
        /// </summary>
        private string GetFieldName()
        {
            try
            {
                string propertyText = FieldName;
                PropertyInfo p = typeof(Strings).GetProperty(FieldName);
                if (p != null)
                {
                    propertyText = p.GetValue(null).ToString();
                }

                return propertyText;
            }
            catch (Exception) { }
            return FieldName;
        }
    }
}

/*
 * Observable user form model holding name parts, email, password, an email confirmation field and
 * a Twitter ID. Each setter stores the value and raises a notification only when the value
 * differs, naming it with one of the Property constants. IDataErrorInfo is implemented without
 * validation: Error and the indexer both return null, which bindings treat as valid. Being marked
 * JsonObject with no per-property attributes, it is written by Json.NET with each public instance
 * property, Error included, under its C# name.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace RenmeLin.Models
{
    [JsonObject]
    public class User : ModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Names passed to RaisePropertyChanged. Each must equal the text of the property it is
        /// raised for, because listeners match on that string.
        /// </summary>
        public const string PropertyFirstName = "FirstName";

        public const string PropertyLastName = "LastName";

        public const string PropertyName = "Name";

        public const string PropertyEmail = "Email";

        public const string PropertyPassword = "Password";

        public const string PropertyVerifyEmail = "VerifyEmail";

        public const string PropertyTwitterID = "TwitterID";

        private string _firstName;

        private string _lastName;

        private string _name;

        private string _email;

        private string _password;

        private string _verifyEmail;

        private string _twitterID;

        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                // String inequality is ordinal, so a change of letter case alone counts as a
                // change and notifies.
                if (_firstName != value)
                {
                    _firstName = value;
                    RaisePropertyChanged(PropertyFirstName);
                }
            }
        }

        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                if (_lastName != value)
                {
                    _lastName = value;
                    RaisePropertyChanged(PropertyLastName);
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged(PropertyName);
                }
            }
        }

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                if (_email != value)
                {
                    _email = value;
                    RaisePropertyChanged(PropertyEmail);
                }
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    RaisePropertyChanged(PropertyPassword);
                }
            }
        }

        public string VerifyEmail
        {
            get
            {
                return _verifyEmail;
            }
            set
            {
                if (_verifyEmail != value)
                {
                    _verifyEmail = value;
                    RaisePropertyChanged(PropertyVerifyEmail);
                }
            }
        }

        public string TwitterID
        {
            get
            {
                return _twitterID;
            }
            set
            {
                if (_twitterID != value)
                {
                    _twitterID = value;
                    RaisePropertyChanged(PropertyTwitterID);
                }
            }
        }

        /// <summary>
        /// Null reports no object-level error.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Returning null for every column means no property ever reports a validation error.
        /// </summary>
        public string this[string columnName]
        {
            get { return null; }
        }
    }
}

using System.Collections.Generic;
using System.Linq;

namespace RenmeLin.Common.Validation
{
    /// <summary>
    /// Keeps the latest result of each field, in the order the fields were first validated.
    /// </summary>
    public class ValidationQueue
    {
        private readonly List<ValidationObject> _validations = new List<ValidationObject>();

        public void AddValidation(ValidationObject validation)
        {
            _validations.RemoveAll(v => v.FieldName == validation.FieldName);
            _validations.Add(validation);
        }

        /// <summary>
        /// The oldest outstanding error, left in place; null when every field is valid.
        /// </summary>
        public ValidationObject Pop()
        {
            return _validations.FirstOrDefault(v => !string.IsNullOrEmpty(v.Error));
        }
    }
}

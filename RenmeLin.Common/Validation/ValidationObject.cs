namespace RenmeLin.Common.Validation
{
    /// <summary>
    /// One field's validation result; an empty error means the field is valid.
    /// </summary>
    public class ValidationObject
    {
        public string FieldName { get; private set; }

        public string Error { get; private set; }

        public ValidationObject(string fieldName, string error)
        {
            this.FieldName = fieldName;
            this.Error = error;
        }
    }
}

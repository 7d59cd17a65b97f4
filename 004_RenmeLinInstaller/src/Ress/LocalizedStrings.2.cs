namespace RenmeLin.Installer.Ress
{
    /// <summary>
    /// This wraps one shared Strings instance so that markup can bind through it.
    /// </summary>
    public class LocalizedStrings
    {
        private static Strings resource1 = new Strings();

        public LocalizedStrings()
        {
        }

        public Strings Strings
        {
            get
            {
                return resource1;
            }
        }
    }
}

/*
 * Exposes one static Strings instance through an instance property, so every LocalizedStrings
 * object returns the same resources.
 */
namespace RenmeLin.Client.Ress
{
    /// <summary>
    /// Provides access to string resources.
    /// </summary>
    public class LocalizedStrings
    {
        public LocalizedStrings()
        {
        }

        public Strings Strings
        {
            get
            {
                return _localizedResources;
            }
        }

        private static Strings _localizedResources = new Strings();
    }
}

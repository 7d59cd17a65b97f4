/*
 * Gives each instance access to one shared, static Strings object through a property.
 */
namespace RenmeLin.Installer.Ress {
    public class LocalizedStrings {
        private static Strings strings = new Strings();

        public LocalizedStrings() {
        }

        public Strings Strings {
            get { return strings; }
        }
    }
}

/*
 * Observable record of an application, pairing a display name with an uninstall link and a flag
 * for whether it has been removed. Each setter calls RaisePropertyChanged with its property's name
 * only when the new value differs, so assigning the same value twice notifies once.
 */
namespace RenmeLin.Models
{
    public class App : ModelBase
    {
        private string uninstallLink;

        public string UninstallLink
        {
            get { return uninstallLink; }
            set
            {
                if (uninstallLink != value)
                {
                    uninstallLink = value;
                    RaisePropertyChanged("UninstallLink");
                }
            }
        }

        private string name;

        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        private bool isUninstalled;

        public bool IsUninstalled
        {
            get { return isUninstalled; }
            set
            {
                if (isUninstalled != value)
                {
                    isUninstalled = value;
                    RaisePropertyChanged("IsUninstalled");
                }
            }
        }

        public App()
        {
        }

        /// <summary>
        /// Assigns through the setters, so each assignment can notify. IsUninstalled is already
        /// false here, so setting it to false raises nothing.
        /// </summary>
        public App(string name, string uninstallLink)
        {
            Name = name;
            UninstallLink = uninstallLink;
            IsUninstalled = false;
        }
    }
}

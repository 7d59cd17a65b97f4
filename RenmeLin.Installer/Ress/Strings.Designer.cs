using System;

namespace RenmeLin.Installer.Ress {
    using System.Reflection;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RenmeLin.Installer.Ress.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string AcceptAgreement {
            get {
                return ResourceManager.GetString("AcceptAgreement", resourceCulture);
            }
        }

        public static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }

        public static string Browse {
            get {
                return ResourceManager.GetString("Browse", resourceCulture);
            }
        }

        public static string BrushingFur {
            get {
                return ResourceManager.GetString("BrushingFur", resourceCulture);
            }
        }

        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }

        public static string CleaningPaws {
            get {
                return ResourceManager.GetString("CleaningPaws", resourceCulture);
            }
        }

        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }

        public static string DowngradeDescription {
            get {
                return ResourceManager.GetString("DowngradeDescription", resourceCulture);
            }
        }

        public static string DowngradeTitle {
            get {
                return ResourceManager.GetString("DowngradeTitle", resourceCulture);
            }
        }

        public static string GreasingTunnels {
            get {
                return ResourceManager.GetString("GreasingTunnels", resourceCulture);
            }
        }

        public static string IAgree {
            get {
                return ResourceManager.GetString("IAgree", resourceCulture);
            }
        }

        public static string Install {
            get {
                return ResourceManager.GetString("Install", resourceCulture);
            }
        }

        public static string InstallationFailed {
            get {
                return ResourceManager.GetString("InstallationFailed", resourceCulture);
            }
        }

        public static string InstallingTitle {
            get {
                return ResourceManager.GetString("InstallingTitle", resourceCulture);
            }
        }

        public static string LetsWorkItOut {
            get {
                return ResourceManager.GetString("LetsWorkItOut", resourceCulture);
            }
        }

        public static string Licence {
            get {
                return ResourceManager.GetString("Licence", resourceCulture);
            }
        }

        public static string LicenceTitle {
            get {
                return ResourceManager.GetString("LicenceTitle", resourceCulture);
            }
        }

        public static string LocationDescription {
            get {
                return ResourceManager.GetString("LocationDescription", resourceCulture);
            }
        }

        public static string LocationTitle {
            get {
                return ResourceManager.GetString("LocationTitle", resourceCulture);
            }
        }

        public static string Next {
            get {
                return ResourceManager.GetString("Next", resourceCulture);
            }
        }

        public static string Rawrrr {
            get {
                return ResourceManager.GetString("Rawrrr", resourceCulture);
            }
        }

        public static string SpaceAvailable {
            get {
                return ResourceManager.GetString("SpaceAvailable", resourceCulture);
            }
        }

        public static string SpaceRequired {
            get {
                return ResourceManager.GetString("SpaceRequired", resourceCulture);
            }
        }

        public static string UnboxingBear {
            get {
                return ResourceManager.GetString("UnboxingBear", resourceCulture);
            }
        }

        public static string Uninstall {
            get {
                return ResourceManager.GetString("Uninstall", resourceCulture);
            }
        }

        public static string UninstallBearBack {
            get {
                return ResourceManager.GetString("UninstallBearBack", resourceCulture);
            }
        }

        public static string UninstallBearFur {
            get {
                return ResourceManager.GetString("UninstallBearFur", resourceCulture);
            }
        }

        public static string UninstallClawMarks {
            get {
                return ResourceManager.GetString("UninstallClawMarks", resourceCulture);
            }
        }

        public static string UninstallDescription {
            get {
                return ResourceManager.GetString("UninstallDescription", resourceCulture);
            }
        }

        public static string UninstallGirlfriend {
            get {
                return ResourceManager.GetString("UninstallGirlfriend", resourceCulture);
            }
        }

        public static string UninstallingTitle {
            get {
                return ResourceManager.GetString("UninstallingTitle", resourceCulture);
            }
        }

        public static string UninstallTears {
            get {
                return ResourceManager.GetString("UninstallTears", resourceCulture);
            }
        }

        public static string UninstallTitle {
            get {
                return ResourceManager.GetString("UninstallTitle", resourceCulture);
            }
        }

        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }

        public static string UpdateFramework {
            get {
                return ResourceManager.GetString("UpdateFramework", resourceCulture);
            }
        }

        public static string UpdateTitle {
            get {
                return ResourceManager.GetString("UpdateTitle", resourceCulture);
            }
        }

        public static string UpdatingTitle {
            get {
                return ResourceManager.GetString("UpdatingTitle", resourceCulture);
            }
        }

        public static string UpgradeOldDescription {
            get {
                return ResourceManager.GetString("UpgradeOldDescription", resourceCulture);
            }
        }

        public static string UpgradeOldTitle {
            get {
                return ResourceManager.GetString("UpgradeOldTitle", resourceCulture);
            }
        }

        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
    }
}

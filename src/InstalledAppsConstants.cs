/*
 * Names for the installed-apps module: cache file, metrics event category, subcategory, name and
 * field key, the Uninstall registry path with the values read per subkey, and record action codes.
 */
namespace Evritra.Modern.Plugins.BelreNia.Modules.InstalledAppsModule
{
    internal class InstalledAppsConstants
    {
        public const string InstalledAppsCacheFile = "InstalledAppsCache.xml";

        public const string Category = "Hardware";
        public const string Subcategory = "InstalledAppInfo";
        public const string InstalledAppsEventName = "installed_app_info";
        public const string InstalledAppsEventList = "app_list";

        public const string UninstallKeyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Order must match UninstallSubKeyEnum, whose members index the values read with these
        /// names.
        /// </summary>
        public static readonly string[] UninstallSubKeyNames = { "DisplayName", "DisplayVersion", "InstallDate", "SystemComponent", "ParentKeyName", "ParentDisplayName", "InstallLocation", "DisplayIcon", "UninstallString" };
    }

    internal class ActionTypeConstants
    {
        /// <summary>
        /// Kept as strings to fit the string action_type field.
        /// </summary>
        public const string Uninstalled = "0";
        public const string Installed = "1";
        public const string Updated = "2";
    }
}

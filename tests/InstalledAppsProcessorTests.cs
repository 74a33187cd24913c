/*
 * Checks the installed-apps module from end to end against entries it writes under the HKLM
 * uninstall key. Each test fills that key, runs the processor through Run, then reads back the
 * app_list JSON of the single event and the XML cache file the module keeps between runs. The
 * static constructor points the registry and the local application data folder into the temporary
 * folder. The instance constructor empties the uninstall key, and each instance has its own module
 * name, so no test sees another's apps or cache. In the expectations ActionType reads 1 for a new
 * app, 2 for a changed version and 0 for a removed one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.InstalledAppsModule;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the module as the example does, on HKLM entries in Mono's registry under a temporary
    /// folder. The tests share that registry, so they stay in this one class and run one at a time.
    /// </summary>
    public class InstalledAppsProcessorTests
    {
        private const string UninstallKeyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Static, so every test in the run shares one folder, and the Guid keeps separate runs
        /// apart.
        /// </summary>
        private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "InstalledAppsTests-" + Guid.NewGuid());

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own module folder and
        /// therefore its own cache file.
        /// </summary>
        private readonly string moduleName = "Module-" + Guid.NewGuid();

        static InstalledAppsProcessorTests()
        {
            // Set in the static constructor so both variables are in place before the first
            // instance constructor touches Registry.LocalMachine.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TempFolder, "registry"));
            // On Unix LocalApplicationData resolves to XDG_DATA_HOME, which is why CacheFile
            // starts with TempFolder/data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(TempFolder, "data"));
        }

        public InstalledAppsProcessorTests()
        {
            // Passing false keeps the call from throwing when the key is absent, as it is before
            // the first test.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyName, false);
        }

        /// <summary>
        /// ModuleBase puts the module's folder under LocalApplicationData, and the module stores
        /// its cache there under this file name.
        /// </summary>
        private string CacheFile => Path.Combine(TempFolder, "data", moduleName, "InstalledAppsCache.xml");

        /// <summary>
        /// Arguments alternate value name and value. CreateSubKey also opens an existing key, so a
        /// second call for the same key adds or overwrites values, as the later-run test does for
        /// B.
        /// </summary>
        private static void AddApp(string keyName, params object[] namesAndValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKeyName + @"\" + keyName))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    // An int such as SystemComponent 1 is stored as a DWORD and a string as a
                    // string value.
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// A new data object and a new processor on each call, so repeated runs in one test share
        /// no objects, only the registry and the cache file.
        /// </summary>
        private bool Run(out DeviceMetricsData metricsData)
        {
            metricsData = new DeviceMetricsData();
            return new InstalledAppsProcessor(moduleName).Run(ref metricsData);
        }

        private List<InstalledAppInfo> RunAndReadAppList()
        {
            Run(out DeviceMetricsData metricsData);
            return ReadAppList(metricsData);
        }

        private static List<InstalledAppInfo> ReadAppList(DeviceMetricsData metricsData)
        {
            // Single throws unless exactly one event was reported.
            string json = metricsData.Events.Single().Fields["app_list"];
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (List<InstalledAppInfo>)new DataContractJsonSerializer(typeof(List<InstalledAppInfo>)).ReadObject(stream);
            }
        }

        private List<InstalledAppInfo> ReadCache()
        {
            using (FileStream stream = File.OpenRead(CacheFile))
            {
                return ((InstalledAppsInfo)new DataContractSerializer(typeof(InstalledAppsInfo)).ReadObject(stream)).InstalledAppList;
            }
        }

        private static string Describe(IEnumerable<InstalledAppInfo> apps)
        {
            // Sorting by name makes the text independent of report order; B at version 2.1 marked
            // as updated reads "App B 2.1 2".
            return string.Join(", ", apps.OrderBy(app => app.AppName).Select(app => app.AppName + " " + app.AppVersion + " " + app.ActionType));
        }

        [Fact]
        public void FirstRunReportsEveryAppAsInstalledAndWritesTheCache()
        {
            AddApp("A", "DisplayName", "App A", "DisplayVersion", "1.0");
            AddApp("B", "DisplayName", "App B", "DisplayVersion", "2.0");

            bool result = Run(out DeviceMetricsData metricsData);

            Assert.True(result);
            Assert.Equal(0, metricsData.ReturnCode);
            DeviceMetricsEvent metricsEvent = metricsData.Events.Single();
            Assert.Equal(new[] { "Hardware", "InstalledAppInfo", "installed_app_info" }, new[] { metricsEvent.Category, metricsEvent.Subcategory, metricsEvent.Name });
            Assert.Equal("App A 1.0 1, App B 2.0 1", Describe(ReadAppList(metricsData)));
            Assert.Equal("App A 1.0 1, App B 2.0 1", Describe(ReadCache()));
        }

        [Fact]
        public void LaterRunReportsAddedUpdatedAndRemovedAppsAndMergesThemIntoTheCache()
        {
            AddApp("A", "DisplayName", "App A", "DisplayVersion", "1.0");
            AddApp("B", "DisplayName", "App B", "DisplayVersion", "2.0");
            AddApp("C", "DisplayName", "App C", "DisplayVersion", "3.0");
            Run(out _);
            AddApp("B", "DisplayVersion", "2.1");
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyName + @"\C");
            AddApp("D", "DisplayName", "App D", "DisplayVersion", "1.0");

            // A is unchanged and not reported, B went from 2.0 to 2.1, C was deleted and keeps its
            // last known version 3.0, and D is new.
            Assert.Equal("App B 2.1 2, App C 3.0 0, App D 1.0 1", Describe(RunAndReadAppList()));
            // The cache drops the removed C and keeps the unchanged A.
            Assert.Equal("App A 1.0 1, App B 2.1 2, App D 1.0 1", Describe(ReadCache()));
        }

        [Fact]
        public void UnchangedAppsReportNothingAndLeaveTheCacheFile()
        {
            AddApp("A", "DisplayName", "App A", "DisplayVersion", "1.0");
            Run(out _);
            DateTime written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // An old timestamp shows whether the second run rewrote the file.
            File.SetLastWriteTimeUtc(CacheFile, written);

            bool result = Run(out DeviceMetricsData metricsData);

            Assert.False(result);
            Assert.Empty(metricsData.Events);
            Assert.Equal(written, File.GetLastWriteTimeUtc(CacheFile));
        }

        [Fact]
        public void EntriesHiddenFromTheControlPanelAreSkipped()
        {
            AddApp("NoName", "DisplayVersion", "1.0");
            AddApp("System", "DisplayName", "System", "SystemComponent", 1);
            AddApp("Patch", "DisplayName", "Patch", "ParentKeyName", "A");
            AddApp("Update", "DisplayName", "Update", "ParentDisplayName", "App A");
            AddApp("Visible", "DisplayName", "Visible", "SystemComponent", 0);

            // Entries with no DisplayName, with SystemComponent 1, or with a parent key or parent
            // name are dropped. SystemComponent 0 is kept, and its missing version reads
            // "unknown".
            Assert.Equal("Visible unknown 1", Describe(RunAndReadAppList()));
        }

        [Fact]
        public void ANameInSeveralKeysIsReportedOnceWithTheHigherVersionAndLaterDate()
        {
            AddApp("Old", "DisplayName", "App", "DisplayVersion", "1.10.0", "InstallDate", "20230101");
            AddApp("New", "DisplayName", "App", "DisplayVersion", "1.9.0", "InstallDate", "20240301");

            InstalledAppInfo app = RunAndReadAppList().Single();

            // Versions compare part by part as numbers, so 1.10.0 beats 1.9.0 even though it sorts
            // lower as a string.
            Assert.Equal("1.10.0", app.AppVersion);
            // The date comes from the other key, so the two fields of one app can come from
            // different entries.
            Assert.Equal("2024-03-01", app.TimeInstalled);
        }

        [Fact]
        public void InstallDateComesFromTheRegistryElseFromAFolder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(TempFolder, "app-" + Guid.NewGuid())).FullName;
            // The module falls back to folder dates because the agent knows no app, so the
            // expected value is the creation date of this folder.
            string folderDate = Directory.GetCreationTime(folder).ToString("yyyy-MM-dd");
            AddApp("Digits", "DisplayName", "Digits", "InstallDate", "20240102");
            AddApp("Separated", "DisplayName", "Separated", "InstallDate", "2024/01/03");
            AddApp("Malformed", "DisplayName", "Malformed", "InstallDate", "2024");
            AddApp("Location", "DisplayName", "Location", "InstallLocation", folder);
            AddApp("Icon", "DisplayName", "Icon", "InstallLocation", folder + "-missing", "DisplayIcon", folder + @"\app.exe,0");
            AddApp("Uninstall", "DisplayName", "Uninstall", "UninstallString", "\"" + folder + @"\uninstall.exe""");
            AddApp("None", "DisplayName", "None");

            Dictionary<string, string> dates = RunAndReadAppList().ToDictionary(app => app.AppName, app => app.TimeInstalled);

            Assert.Equal("2024-01-02", dates["Digits"]);
            Assert.Equal("2024-01-03", dates["Separated"]);
            // Only the eight-digit form and the separated form parse; "2024" alone gives unknown.
            Assert.Equal("unknown", dates["Malformed"]);
            Assert.Equal(folderDate, dates["Location"]);
            // Once InstallLocation points at a missing folder, the folder is taken from
            // DisplayIcon, and for Uninstall from the quoted UninstallString.
            Assert.Equal(folderDate, dates["Icon"]);
            Assert.Equal(folderDate, dates["Uninstall"]);
            Assert.Equal("unknown", dates["None"]);
        }

        [Fact]
        public void AnUnreadableCacheCountsAsAFirstRunAndAnUnsavableOneGivesReturnCode2()
        {
            AddApp("A", "DisplayName", "App A", "DisplayVersion", "1.0");
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllText(CacheFile, "not xml");

            // Text that is not XML is read as an empty cache, so A is reported as installed and
            // the cache is written anew.
            Assert.Equal("App A 1.0 1", Describe(RunAndReadAppList()));
            Assert.Equal("App A 1.0 1", Describe(ReadCache()));

            File.Delete(CacheFile);
            // A directory at the cache path makes saving fail.
            Directory.CreateDirectory(CacheFile);
            bool result = Run(out DeviceMetricsData metricsData);

            Assert.False(result);
            Assert.Equal(2, metricsData.ReturnCode);
            // The event is still reported even though Run returns false with ReturnCode 2.
            Assert.Single(metricsData.Events);
        }
    }
}

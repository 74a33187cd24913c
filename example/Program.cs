using System;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.InstalledAppsModule;

namespace Example
{
    /// <summary>
    /// Does the host's part: creates the module, runs it once and prints what it reported.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var metricsData = new DeviceMetricsData();
            bool result = new InstalledAppsProcessor("InstalledAppsModule").Run(ref metricsData);

            Console.WriteLine("Result: " + result + ", ReturnCode: " + metricsData.ReturnCode);
            foreach (DeviceMetricsEvent metricsEvent in metricsData.Events)
            {
                Console.WriteLine(metricsEvent.Category + " / " + metricsEvent.Subcategory + " / " + metricsEvent.Name);
                Console.WriteLine("app_list: " + metricsEvent.Fields["app_list"]);
            }
        }
    }
}

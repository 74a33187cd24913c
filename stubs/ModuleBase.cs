// Stand-in for the host framework: the module base class and the metrics data that the host hands in.
using System;
using System.Collections.Generic;
using System.IO;
using BelreNia.DMCore;

namespace Evritra.Modern.Plugins.BelreNia.DMCore
{
    public abstract class ModuleBase
    {
        protected readonly string userDataFolder;
        protected readonly DebugLoggingAgent debugLoggingAgent = new DebugLoggingAgent();
        protected readonly ErrorReportingAgent errorReportingAgent = new ErrorReportingAgent();

        // The host's meaning of the flag is not known here, so it is not used.
        protected ModuleBase(string moduleName, bool hostFlag)
        {
            userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), moduleName);
            Directory.CreateDirectory(userDataFolder);
        }

        /// <summary>
        /// The host runs the module once on the data it hands in.
        /// </summary>
        public bool Run(ref DeviceMetricsData metricsData)
        {
            return ReportActivityData(ref metricsData);
        }

        protected abstract bool ReportActivityData(ref DeviceMetricsData metricsData, DeviceMetricsConfiguration.CustomSetting customSetting = null);
    }

    public class DeviceMetricsData
    {
        public List<DeviceMetricsEvent> Events { get; } = new List<DeviceMetricsEvent>();
        public int ReturnCode { get; set; }
    }

    public class DeviceMetricsEvent
    {
        public DeviceMetricsEvent(string category, string subcategory, string name, Dictionary<string, string> fields)
        {
            Category = category;
            Subcategory = subcategory;
            Name = name;
            Fields = fields;
        }

        public string Category { get; }
        public string Subcategory { get; }
        public string Name { get; }
        public Dictionary<string, string> Fields { get; }
    }

    public class DeviceMetricsConfiguration
    {
        public class CustomSetting
        {
        }
    }
}

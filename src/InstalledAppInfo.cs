/*
 * Defines the serialized record for one installed program, the list wrapper that the cache file
 * stores, and three equality comparers that LINQ set operations use to match records by name, by
 * name with a changed version, or by name and version.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Evritra.Modern.Plugins.BelreNia.DMCore;

namespace Evritra.Modern.Plugins.BelreNia.Modules.InstalledAppsModule
{
    [Serializable]
    [DataContract(Name = "app_info")]
    public sealed class InstalledAppInfo
    {
        [DataMember(Name = "app_name")]
        public string AppName { get; set; }

        [DataMember(Name = "action_type")]
        public string ActionType { get; set; }

        [DataMember(Name = "time_installed")]
        public string TimeInstalled { get; set; }

        [DataMember(Name = "timestamp")]
        public string TimeStamp { get; set; }

        [DataMember(Name = "app_version")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Defaults mark a new record as installed, stamp it with local construction time and fill
        /// unknown fields with "unknown"; AppName starts empty rather than null, which the
        /// comparers' GetHashCode calls rely on.
        /// </summary>
        public InstalledAppInfo()
        {
            AppName = string.Empty;
            ActionType = ActionTypeConstants.Installed;
            TimeInstalled = "unknown";
            // Local time without a zone offset, to the second.
            TimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            AppVersion = "unknown";
        }
    }

    [Serializable]
    [DataContract()]
    public sealed class InstalledAppsInfo
    {
        [DataMember(Name = "app_list")]
        public List<InstalledAppInfo> InstalledAppList { get; set; }
    }

    /// <summary>
    /// 自定义相同应用名称比较
    /// </summary>
    public class SameNameCompare : IEqualityComparer<InstalledAppInfo>
    {
        /// <summary>
        /// 相同名称
        /// </summary>
        public bool Equals(InstalledAppInfo x, InstalledAppInfo y)
        {
            // Only AppName counts, compared ordinally and case-sensitively, so one program at two
            // versions is equal here.
            if (x.AppName == y.AppName) { return true; }
            return false;
        }

        public int GetHashCode(InstalledAppInfo obj)
        {
            return obj.AppName.GetHashCode();
        }
    }

    /// <summary>
    /// 自定义应用与前一天的版本比较
    /// </summary>
    public class DiffVersionCompare : IEqualityComparer<InstalledAppInfo>
    {
        /// <summary>
        /// 相同名称-不同版本
        /// </summary>
        public bool Equals(InstalledAppInfo x, InstalledAppInfo y)
        {
            // True only for equal names with differing versions, so a record never equals itself;
            // hashing by name alone puts same-named records in one bucket so this test is reached.
            if (x.AppName == y.AppName && x.AppVersion != y.AppVersion) { return true; }
            return false;
        }

        public int GetHashCode(InstalledAppInfo obj)
        {
            return obj.AppName.GetHashCode();
        }
    }

    /// <summary>
    /// 自定义应用名称和版本比较
    /// </summary>
    public class SameNameVersionCompare : IEqualityComparer<InstalledAppInfo>
    {
        /// <summary>
        /// 相同名称-相同版本
        /// </summary>
        public bool Equals(InstalledAppInfo x, InstalledAppInfo y)
        {
            if (x.AppName == y.AppName && x.AppVersion == y.AppVersion) { return true; }
            return false;
        }

        public int GetHashCode(InstalledAppInfo obj)
        {
            // Hashing name and version together keeps records that Equals matches on the same
            // hash.
            return (obj.AppName + obj.AppVersion).GetHashCode();
        }
    }
}

/*
 * Collects the programs listed under the Uninstall registry key in three registry views, compares
 * them by name and version with the list saved in an XML cache file, and reports only new, updated
 * and removed programs as one metrics event holding a JSON list. ReportActivityData drives each
 * run: LoadRawData builds the registry list, reads the cache, works out the changes and leaves the
 * merged list in the cacheInstalledApps field, which ReportActivityData then writes back, so the
 * save must follow the load. Without a cache the whole registry list is reported. GetTimeInstalled
 * and GetLatestData reconcile install dates and versions of duplicate entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.Serializers;
using Evritra.Modern.Utilities.Services.Logging;
using BelreNia.DMCore;
using BelreNia.DMCore.SystemInformation;
using BelreNia.DMCore.Utilities;

namespace Evritra.Modern.Plugins.BelreNia.Modules.InstalledAppsModule
{
    /// <summary>
    /// Each member's position must equal the index of the same name in
    /// InstalledAppsConstants.UninstallSubKeyNames, because registry values are looked up by
    /// casting these members to int.
    /// </summary>
    internal enum UninstallSubKeyEnum { DisplayName, DisplayVersion, InstallDate, SystemComponent, ParentKeyName, ParentDisplayName, InstallLocation, DisplayIcon, UninstallString }

    public sealed class InstalledAppsProcessor : ModuleBase
    {
        private readonly AppsAndTagsAgent agentAppsAndTags;
        /// <summary>
        /// Set by LoadRawData to the list to store next and read by ReportActivityData when saving,
        /// linking those two calls within one run.
        /// </summary>
        private List<InstalledAppInfo> cacheInstalledApps;
        private readonly string installedAppsCacheFile;
        /// <summary>
        /// Serializes reads and writes of the cache file within this instance.
        /// </summary>
        private readonly object lockInstalledAppsCacheFile = new object();

        public InstalledAppsProcessor(string moduleName) : base(moduleName, false)
        {
            // The cache lives in the base class's userDataFolder.
            installedAppsCacheFile = Path.Combine(userDataFolder, InstalledAppsConstants.InstalledAppsCacheFile);
            agentAppsAndTags = new AppsAndTagsAgent(debugLoggingAgent, errorReportingAgent);
        }

        /// <summary>
        /// Returns true only when changes were found, added as one event and the cache was saved;
        /// with no changes it returns false and leaves metricsData and the cache file untouched. A
        /// failed save keeps the added event but sets ReturnCode to 2, and any exception is logged
        /// and gives false.
        /// </summary>
        protected override bool ReportActivityData(ref DeviceMetricsData metricsData, DeviceMetricsConfiguration.CustomSetting customSetting = null)
        {
            string methodName = "ReportActivityData";
            SystemUtilities.LogMethodEntry(debugLoggingAgent, methodName, false);

            bool result = false;
            try
            {
                var installedApps = LoadRawData(); //此次发送数据

                if (installedApps != null && installedApps.Count > 0)
                {
                    var eventFields = new Dictionary<string, string>();
                    // The whole change list goes into one field as a JSON array string under the
                    // app_list key.
                    var appListJsonString = JsonSerializer.Serialize(installedApps);
                    eventFields.Add(InstalledAppsConstants.InstalledAppsEventList, appListJsonString);

                    var evtInstalledApps = new DeviceMetricsEvent(InstalledAppsConstants.Category, InstalledAppsConstants.Subcategory, InstalledAppsConstants.InstalledAppsEventName, eventFields);
                    metricsData.Events.Add(evtInstalledApps);

                    metricsData.ReturnCode = 0;

                    // Saving the merged list LoadRawData left here makes the next run diff against
                    // what was just reported.
                    if (SaveInstalledAppsCache(cacheInstalledApps)) //缓存文件 写入本次发送数据
                    {
                        result = true;
                    }
                    else
                    {
                        metricsData.ReturnCode = 2; //发送失败
                    }
                }
            }
            catch(Exception  ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error is " + ex.Message);
            }
            SystemUtilities.LogMethodExit(debugLoggingAgent, methodName, false);

            return result;
        }

        /// <summary>
        /// 获取所有注册表应用数据 与 历史缓存数据 比较 拿到发送数据 然后合并更新 最后加载所有注册表应用数据到缓存
        /// </summary>
        /// <returns></returns>
        private List<InstalledAppInfo> LoadRawData()
        {
            Logger.Log(Logger.LogSeverity.Information, "Start collect installed apps data.");

            try
            {
                List<InstalledAppInfo> installedApps = new List<InstalledAppInfo>(); // 注册表安装应用数据
                // The views are read in this order into one shared list, so the first view holding
                // a display name creates its record and later duplicates only update its version
                // and install date.
                GetRegistryInstalledAppsInfo(RegistryEx.HKLM.X86, ref installedApps); //获取所有应用安装信息
                GetRegistryInstalledAppsInfo(RegistryEx.HKLM.X64, ref installedApps);
                GetRegistryInstalledAppsInfo(RegistryEx.HCUR.X86, ref installedApps);

                //通过 安装应用 与 缓存应用 比较筛选 此次上报数据
                cacheInstalledApps = LoadInstalledAppsCache(); //历史安装应用数据
                // A missing, unreadable or empty cache counts as a first run: every registry entry
                // is reported with the default action type 1 and becomes the cache to save.
                if (cacheInstalledApps == null || cacheInstalledApps.Count == 0) //没有缓存文件(本次为发送)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Local cache file not exists, This is a send, End collect installed apps data.");
                    cacheInstalledApps = installedApps; //注册表数据更新到本地文件
                    return installedApps; //上报
                }
                else //缓存文件(非发送)
                {
                    // For cache {A 1.0, B 2.0, C 1.0} and registry {A 1.0, B 2.1, D 3.0}, addApps
                    // is D (installed), updateApps is B at 2.1 (updated) and deleteApps is C
                    // (uninstalled); A is not reported.
                    var addApps = installedApps.Except(cacheInstalledApps, new SameNameCompare()).ToList();
                    // Updated and removed entries are new copies with a fresh time stamp and the
                    // matching action code; removed ones keep their cached version and install
                    // date.
                    var updateApps = installedApps.Intersect(cacheInstalledApps, new DiffVersionCompare()).Select(s => new InstalledAppInfo { AppName = s.AppName, ActionType = ActionTypeConstants.Updated, TimeInstalled = s.TimeInstalled, TimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), AppVersion = s.AppVersion }).ToList();
                    var deleteApps = cacheInstalledApps.Except(installedApps, new SameNameCompare()).Select(s => new InstalledAppInfo { AppName = s.AppName, ActionType = ActionTypeConstants.Uninstalled, TimeInstalled = s.TimeInstalled, TimeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), AppVersion = s.AppVersion }).ToList();

                    // InstalledAppInfo does not override Equals, so Union compares references and
                    // simply joins the three lists in order.
                    List<InstalledAppInfo> sendApps = addApps.Union(updateApps).Union(deleteApps).ToList();

                    //缓存文件 与 上次发送数据(sendApps 占空间大小 忽略不计) 进行合并
                    var unchangedApps = cacheInstalledApps.Except(sendApps, new SameNameCompare()).ToList(); 
                    // Continuing the example, unchangedApps is A, addOrUpdateApps is D and B 2.1,
                    // and the new cache is A, D, B 2.1; removed programs leave the cache, and
                    // unchanged records keep their stored action type and time stamp.
                    var addOrUpdateApps = (from s in sendApps where s.ActionType != ActionTypeConstants.Uninstalled select s).ToList();
                    cacheInstalledApps = unchangedApps.Union(addOrUpdateApps).ToList();

                    // An empty list means nothing changed, which ReportActivityData treats as
                    // nothing to send.
                    return sendApps;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in LoadRawData, error is " + ex.Message);
            }
            // Reached only after an exception, since both branches above return earlier.
            Logger.Log(Logger.LogSeverity.Information, "End collect installed apps data.");

            // Null makes ReportActivityData send and save nothing.
            return null;
        }

        /// <summary>
        /// 第三方app列表 全部从注册表获取 不用调接口
        /// </summary>
        /// <param name="registryBit"></param>
        /// <param name="installedApps"></param>
        /// <returns></returns>
        private List<InstalledAppInfo> GetRegistryInstalledAppsInfo(RegistryBit registryBit, ref List<InstalledAppInfo> installedApps)
        {
            string methodName = "GetRegistryInstalledAppsInfo";
            SystemUtilities.LogMethodEntry(debugLoggingAgent, methodName, false);

            // The returned array is iterated as the subkey names under the Uninstall key.
            string[] subKeyNames = registryBit.GetStr(InstalledAppsConstants.UninstallKeyName, true); //所有应用的注册表 subKeyName 获取
            if (subKeyNames == null || subKeyNames.Length == 0)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exited " + methodName + ", " + registryBit.ToString() + " no registry keys of installed app");
                // LoadRawData ignores the return value; results reach it only through the ref
                // list, which this early return leaves unchanged.
                return null;
            }

            foreach (string subKeyName in subKeyNames)
            {
                try
                {
                    // Values come back in UninstallSubKeyNames order and are indexed through
                    // UninstallSubKeyEnum.
                    string[] subValues = registryBit.GetStr(InstalledAppsConstants.UninstallKeyName + @"\" + subKeyName, InstalledAppsConstants.UninstallSubKeyNames);
                    if (subValues == null || subValues.Length == 0) { continue; } //无明细信息跳过
                    if (string.IsNullOrEmpty(subValues[(int)UninstallSubKeyEnum.DisplayName])) { continue; } //无effect_app信息跳过
                    //(!) 不能加 subValues[systemComponent] != "0"    //问题 (1)Evritra Diagnostics x86 明明installed但没有SystemComponent (2)SmartVantage主体没捕捉到
                    if (subValues[(int)UninstallSubKeyEnum.SystemComponent] == "1" || subValues[(int)UninstallSubKeyEnum.ParentKeyName] != null || subValues[(int)UninstallSubKeyEnum.ParentDisplayName] != null) //不会在控制面板-卸载程序显示
                    {
                        // Entries with SystemComponent 1, or with any non-null ParentKeyName or
                        // ParentDisplayName, are skipped; a missing SystemComponent does not
                        // exclude an entry.
                        Logger.Log(Logger.LogSeverity.Information, "[" + subValues[(int)UninstallSubKeyEnum.DisplayName] + "] not in the control panel, key is " + subKeyName + " in " + methodName);
                        continue;
                    }

                    // A later key with the same display name merges into the first record instead
                    // of adding another.
                    if (installedApps.Where(s => s.AppName == subValues[(int)UninstallSubKeyEnum.DisplayName]).Count() > 0) //已包含的进行时间版本合并
                    {
                        var curAppInfo = installedApps.FirstOrDefault(s => s.AppName == subValues[(int)UninstallSubKeyEnum.DisplayName]);
                        curAppInfo.AppVersion = GetLatestData(curAppInfo.AppVersion, subValues[(int)UninstallSubKeyEnum.DisplayVersion]);
                        // Install dates are yyyy-MM-dd strings, so GetLatestData's digit-group
                        // comparison keeps the later date, and a known date replaces "unknown".
                        curAppInfo.TimeInstalled = GetLatestData(curAppInfo.TimeInstalled, GetTimeInstalled(subValues)); //有的卸载后再安装 可能重复
                        Logger.Log(Logger.LogSeverity.Information, "[" + subValues[(int)UninstallSubKeyEnum.DisplayName] + "] the same name already exists, key is " + subKeyName + " in " + methodName);
                        continue;
                    }

                    // New records keep the constructor's installed action type and current time
                    // stamp; a missing version becomes "unknown".
                    var installedAppInfo = new InstalledAppInfo()
                    {
                        AppName = subValues[(int)UninstallSubKeyEnum.DisplayName],
                        AppVersion = subValues[(int)UninstallSubKeyEnum.DisplayVersion] ?? "unknown",
                        TimeInstalled = GetTimeInstalled(subValues)
                    };

                    installedApps.Add(installedAppInfo);
                }
                catch (Exception ex)
                {
                    // A failure on one subkey is logged and skipped so the remaining subkeys are
                    // still read.
                    Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + " for " + subKeyName + ", error is " + ex.Message);
                }
            }

            SystemUtilities.LogMethodExit(debugLoggingAgent, methodName, false);
            return installedApps;
        }

        private string GetTimeInstalled(string[] subValues)
        {
            // With no InstallDate, the fallbacks run in order: lookup by display name through the
            // apps-and-tags agent, then the creation time of InstallLocation, DisplayIcon's
            // folder, or UninstallString's folder; any miss or exception gives "unknown".
            string timeInstalled = "unknown";
            try
            {
                if (string.IsNullOrEmpty(subValues[(int)UninstallSubKeyEnum.InstallDate]))
                {
                    InstalledApp installApp = agentAppsAndTags.GetInstalledAppInfoByDisplayName(subValues[(int)UninstallSubKeyEnum.DisplayName]);
                    if (!(installApp is null))
                    {
                        timeInstalled = installApp.DateInstalled.ToString("yyyy-MM-dd");
                        return timeInstalled; //已获得
                    }

                    string installLocation = subValues[(int)UninstallSubKeyEnum.InstallLocation];
                    string displayIcon = subValues[(int)UninstallSubKeyEnum.DisplayIcon];
                    string uninstallString = subValues[(int)UninstallSubKeyEnum.UninstallString];
                    // An absent InstallLocation folder moves on, but after that only the first
                    // non-empty of DisplayIcon and UninstallString is tried, since a missing
                    // folder there ends the search with "unknown".
                    if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
                    {
                        timeInstalled = Directory.GetCreationTime(installLocation).ToString("yyyy-MM-dd");
                        return timeInstalled; //已获得
                    }
                    else if (!string.IsNullOrEmpty(displayIcon))
                    {
                        // A path with no backslash gives -1, so Substring throws and the catch
                        // below yields "unknown". For "C:\App\app.exe",0 this keeps C:\App.
                        int strLastPos = displayIcon.LastIndexOf('\\');
                        string strFolderPath = displayIcon.Substring(0, strLastPos).Trim(new char[] { '"' });
                        if (Directory.Exists(strFolderPath))
                        {
                            timeInstalled = Directory.GetCreationTime(strFolderPath).ToString("yyyy-MM-dd");
                            return timeInstalled; //已获得
                        }
                    }
                    else if (!string.IsNullOrEmpty(uninstallString))
                    {
                        // Same extraction and failure behaviour as the DisplayIcon branch.
                        int strLastPos = uninstallString.LastIndexOf('\\');
                        string strFolderPath = uninstallString.Substring(0, strLastPos).Trim(new char[] { '"' });
                        if (Directory.Exists(strFolderPath))
                        {
                            timeInstalled = Directory.GetCreationTime(strFolderPath).ToString("yyyy-MM-dd");
                            return timeInstalled; //已获得
                        }
                    }
                }
                else if (!subValues[(int)UninstallSubKeyEnum.InstallDate].Contains("/") && !subValues[(int)UninstallSubKeyEnum.InstallDate].Contains("-"))
                {
                    // Values without / or - are read strictly as yyyyMMdd; another length or an
                    // invalid day throws and yields "unknown".
                    timeInstalled = DateTime.ParseExact(subValues[(int)UninstallSubKeyEnum.InstallDate], "yyyyMMdd", CultureInfo.CurrentCulture).ToString("yyyy-MM-dd");
                    return timeInstalled; //已获得
                }
                else //有多种时间格式
                {
                    // Convert.ToDateTime parses with the current culture, so day and month order
                    // follows the machine's settings.
                    timeInstalled = Convert.ToDateTime(subValues[(int)UninstallSubKeyEnum.InstallDate]).ToString("yyyy-MM-dd");
                    return timeInstalled; //已获得
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in GetTimeInstalled, error is " + ex.Message);
            }

            return timeInstalled;
        }

        private string GetLatestData (string oldData, string newData)
        {
            // Keeps oldData when the new value is empty or unchanged, and takes any non-empty new
            // value over "unknown"; only otherwise are the two compared as version numbers.
            if (string.IsNullOrEmpty(newData) || oldData == newData) { return oldData; }
            if (oldData == "unknown") { return newData ?? "unknown"; } //新旧都不为空

            try  //只考虑数字 不考虑string
            {
                // The groups of digits are compared one by one as Int64, a missing group counting
                // as 0. For example, 10.0 wins against 9.1.2, and a tie keeps oldData. No digits
                // at all, or a group beyond Int64's range, makes the conversion throw, and oldData
                // is kept.
                string strRegex = @"[^0-9]+";
                string[] oldGroups = Regex.Split(oldData, strRegex).Where(s => s.Length > 0).DefaultIfEmpty("").ToArray();
                string[] newGroups = Regex.Split(newData, strRegex).Where(s => s.Length > 0).DefaultIfEmpty("").ToArray();

                for (int i = 0; i < Math.Max(oldGroups.Length, newGroups.Length); i++)
                {
                    long oldPart = i < oldGroups.Length ? Convert.ToInt64(oldGroups[i]) : 0;
                    long newPart = i < newGroups.Length ? Convert.ToInt64(newGroups[i]) : 0;
                    if (newPart != oldPart) { return newPart < oldPart ? oldData : newData ?? "unknown"; }
                }
                return oldData;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in GetLatestData, error is " + ex.Message);
            }

            return oldData;
        }

        private List<InstalledAppInfo> LoadInstalledAppsCache()
        {
            string methodName = "LoadInstalledAppsCache";
            SystemUtilities.LogMethodEntry(debugLoggingAgent, methodName, false);

            InstalledAppsInfo installedAppsInfoCache = null;
            try
            {
                // Shares the lock with SaveInstalledAppsCache so a read never overlaps a write
                // from this instance.
                lock (lockInstalledAppsCacheFile)
                {
                    if (File.Exists(installedAppsCacheFile))
                    {
                        using (FileStream stream = new FileStream(installedAppsCacheFile, FileMode.Open))
                        {
                            using (XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max))
                            {
                                DataContractSerializer ser = new DataContractSerializer(typeof(InstalledAppsInfo));
                                // XmlDictionaryReaderQuotas.Max lifts the reader's size limits;
                                // passing true makes ReadObject check that the root element
                                // matches the InstalledAppsInfo contract, and a mismatch is logged
                                // and gives null.
                                installedAppsInfoCache = (InstalledAppsInfo)ser.ReadObject(xmlReader, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }
            SystemUtilities.LogMethodExit(debugLoggingAgent, methodName, false);

            // Null when the file is missing or unreadable, which LoadRawData treats as a first
            // run.
            return installedAppsInfoCache?.InstalledAppList;
        }

        private bool SaveInstalledAppsCache(List<InstalledAppInfo> appList)
        {
            string methodName = "SaveInstalledAppsCache";
            SystemUtilities.LogMethodEntry(debugLoggingAgent, methodName, false);

            bool result = false;
            // An empty list is not written and returns false, which ReportActivityData turns into
            // ReturnCode 2.
            if (appList?.Count == 0) { return result; }

            try
            {
                lock (lockInstalledAppsCacheFile)
                {
                    InstalledAppsInfo installedAppsInfo = new InstalledAppsInfo { InstalledAppList = appList };
                    DataContractSerializer ser = new DataContractSerializer(typeof(InstalledAppsInfo));
                    // FileMode.Create replaces any earlier cache, so the file holds just the
                    // latest list once the write finishes.
                    using (Stream stream = new FileStream(installedAppsCacheFile, FileMode.Create, FileAccess.Write))
                    {
                        using (XmlDictionaryWriter xmlWriter = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8))
                        {
                            xmlWriter.WriteStartDocument();
                            ser.WriteObject(xmlWriter, installedAppsInfo);
                        }
                    }
                    // Set only after the writer and stream are disposed, so true means the XML was
                    // flushed to the file.
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }
            SystemUtilities.LogMethodExit(debugLoggingAgent, methodName, false);

            return result;
        }
    }
}

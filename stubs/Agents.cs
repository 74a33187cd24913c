// Stand-in for the host framework's agents. The host's apps-and-tags service is not here, so the
// agent knows no app and the module falls back to folder dates.
using System;
using Evritra.Modern.CoreTypes.Models.AppTagList;

namespace BelreNia.DMCore
{
    public class DebugLoggingAgent
    {
    }

    public class ErrorReportingAgent
    {
    }

    public class AppsAndTagsAgent
    {
        public AppsAndTagsAgent(DebugLoggingAgent debugLoggingAgent, ErrorReportingAgent errorReportingAgent)
        {
        }

        public InstalledApp GetInstalledAppInfoByDisplayName(string displayName)
        {
            return null;
        }
    }
}

namespace Evritra.Modern.CoreTypes.Models.AppTagList
{
    public class InstalledApp
    {
        public DateTime DateInstalled { get; set; }
    }
}

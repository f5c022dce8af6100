using System;
using System.Reflection;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Wrapper.Lambda;

namespace Renmelor.Agent.Core
{
    /// <summary>
    /// The one source of application info for every reported item. A Lambda function sets its
    /// provider; without one the info comes from the settings and the entry assembly.
    /// </summary>
    public static class MonitoringSupport
    {
        private static LambdaApplicationInfoProvider applicationInfoProvider;
        private static ApplicationInfo defaultApplicationInfo;

        public static void setApplicationInfoProvider(LambdaApplicationInfoProvider provider)
        {
            applicationInfoProvider = provider;
        }

        public static ApplicationInfo GetApplicationInfo()
        {
            if (applicationInfoProvider != null)
            {
                return applicationInfoProvider.GetApplicationInfo();
            }
            if (defaultApplicationInfo == null)
            {
                string name = PropertyUtils.GetProperty(ConfigurationConstants.APPLICATION_NAME)
                    ?? Assembly.GetEntryAssembly()?.GetName().Name;
                defaultApplicationInfo = new ApplicationInfo
                {
                    applicationId = name,
                    applicationName = name,
                    applicationDomainName = "API",
                    applicationClassName = "ASP.NET-Core",
                    applicationVersion = PropertyUtils.GetProperty(ConfigurationConstants.APPLICATION_VERSION),
                    applicationStage = PropertyUtils.GetProperty(ConfigurationConstants.APPLICATION_STAGE),
                    applicationRuntime = "dotnet",
                    applicationRuntimeVersion = Environment.Version.ToString()
                };
            }
            return defaultApplicationInfo;
        }
    }

    /// <summary>
    /// Application info as the AWS SDK instrumentation reads it.
    /// </summary>
    public static class Application
    {
        public static ApplicationInfo GetApplicationInfo()
        {
            return MonitoringSupport.GetApplicationInfo();
        }
    }
}

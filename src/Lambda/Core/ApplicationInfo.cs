/*
 * Plain public fields that identify and version the application reporting data. Nothing here fills
 * or checks them, so each stays null until set.
 */
namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// The application that reported data comes from.
    /// </summary>
    public class ApplicationInfo
    {
        public string applicationId;
        public string applicationDomainName;
        public string applicationClassName;
        public string applicationName;
        public string applicationVersion;
        public string applicationStage;
        public string applicationRuntime;
        public string applicationRuntimeVersion;
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Renmelor.Agent.Lambda.Core;

namespace Renmelor.Agent.Core.Model
{
    /// <summary>
    /// Fields shared by every reported item: its type, id, versions and the application it comes
    /// from. The DataMember fields are what the serializer writes.
    /// </summary>
    [DataContract]
    public class BaseStandardMonitoringData : IMonitoringData
    {
        public static readonly string DATA_MODEL_VERSION = "2.0";
        public static readonly string AGENT_VERSION = typeof(BaseStandardMonitoringData).Assembly.GetName().Version.ToString();

        /// <summary>
        /// This class leaves type null; StandardInvocation sets it to "Invocation".
        /// </summary>
        [DataMember]
        protected string type;
        [DataMember]
        protected string id;
        [DataMember]
        protected string dataModelVersion;
        [DataMember]
        protected string agentVersion;
        [DataMember]
        protected string applicationId;
        [DataMember]
        protected string applicationDomainName;
        [DataMember]
        protected string applicationClassName;
        [DataMember]
        protected string applicationName;
        [DataMember]
        protected string applicationVersion;
        [DataMember]
        protected string applicationStage;
        [DataMember]
        protected string applicationRuntime;
        [DataMember]
        protected string applicationRuntimeVersion;
        /// <summary>
        /// Never null after construction, unless SetApplicationTags is given null.
        /// </summary>
        [DataMember]
        protected Dictionary<string, object> applicationTags;

        public BaseStandardMonitoringData()
        {
            // A fresh random id per item keeps every report distinct; SetId can replace it.
            this.id = Guid.NewGuid().ToString();
            this.dataModelVersion = DATA_MODEL_VERSION;
            this.agentVersion = AGENT_VERSION;
            this.applicationTags = new Dictionary<string, object>();
        }

        /// <summary>
        /// Because this() runs first, the id, versions and tags are set even when applicationInfo
        /// is null; only the application fields then stay null.
        /// </summary>
        public BaseStandardMonitoringData(ApplicationInfo applicationInfo) : this()
        {
            if (applicationInfo != null)
            {
                this.applicationId = applicationInfo.applicationId;
                this.applicationDomainName = applicationInfo.applicationDomainName;
                this.applicationClassName = applicationInfo.applicationClassName;
                this.applicationName = applicationInfo.applicationName;
                this.applicationVersion = applicationInfo.applicationVersion;
                this.applicationStage = applicationInfo.applicationStage;
                this.applicationRuntime = applicationInfo.applicationRuntime;
                this.applicationRuntimeVersion = applicationInfo.applicationRuntimeVersion;
            }
        }

        public string GetId()
        {
            return id;
        }

        public void SetId(string id)
        {
            this.id = id;
        }

        public void SetDataModelVersion(string dataModelVersion)
        {
            this.dataModelVersion = dataModelVersion;
        }

        public void SetAgentVersion(string agentVersion)
        {
            this.agentVersion = agentVersion;
        }

        public void SetApplicationId(string applicationId)
        {
            this.applicationId = applicationId;
        }

        public void SetApplicationDomainName(string applicationDomainName)
        {
            this.applicationDomainName = applicationDomainName;
        }

        public void SetApplicationClassName(string applicationClassName)
        {
            this.applicationClassName = applicationClassName;
        }

        public void SetApplicationName(string applicationName)
        {
            this.applicationName = applicationName;
        }

        public void SetApplicationVersion(string applicationVersion)
        {
            this.applicationVersion = applicationVersion;
        }

        public void SetApplicationStage(string applicationStage)
        {
            this.applicationStage = applicationStage;
        }

        public void SetApplicationRuntime(string applicationRuntime)
        {
            this.applicationRuntime = applicationRuntime;
        }

        public void SetApplicationRuntimeVersion(string applicationRuntimeVersion)
        {
            this.applicationRuntimeVersion = applicationRuntimeVersion;
        }

        /// <summary>
        /// The dictionary is stored by reference, so later changes the caller makes to it show up
        /// in the payload.
        /// </summary>
        public void SetApplicationTags(Dictionary<string, object> applicationTags)
        {
            this.applicationTags = applicationTags;
        }
    }
}

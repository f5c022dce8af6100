/*
 * Lets the agent write the shared fields of any monitoring data it collects: identity, data model
 * and agent versions, and details of the monitored application. It extends IMonitoringData, so
 * each setter pairs with a value that is read through that base interface. The log and metric
 * mutable interfaces build on it.
 */
using System.Collections.Generic;

namespace Renmelor.Agent.Core.Model
{
    /// <summary>
    /// Interface for monitoring data that can be mutated by Renmelor agent
    /// </summary>
    interface IMutableMonitoringData : IMonitoringData
    {
        /// <summary>
        /// Each member is a plain void setter. The application tags are handed over as a whole
        /// dictionary, not set one key at a time.
        /// </summary>
        void SetId( string id );

        void SetDataModelVersion( string dataModelVersion );

        void SetAgentVersion( string agentVersion );

        void SetApplicationId( string applicationId );

        void SetApplicationDomainName( string applicationDomainName );

        void SetApplicationClassName( string applicationClassName );

        void SetApplicationName( string applicationName );

        void SetApplicationVersion( string applicationVersion );

        void SetApplicationStage( string applicationStage );

        void SetApplicationRuntime( string applicationRuntime );

        void SetApplicationRuntimeVersion( string applicationRuntimeVersion );

        void SetApplicationTags( Dictionary<string, object> applicationTags );
    }
}

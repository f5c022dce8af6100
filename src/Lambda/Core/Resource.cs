using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Renmelor.Agent.Lambda.Core
{
    /// <summary>
    /// One resource an invocation used, such as a queue or a host, summed over the spans that
    /// called it with the same operation.
    /// </summary>
    [DataContract]
    public class Resource
    {
        [DataMember]
        public string resourceType;
        [DataMember]
        public string resourceName;
        [DataMember]
        public string resourceOperation;
        [DataMember]
        public int resourceCount;
        [DataMember]
        public int resourceErrorCount;
        [DataMember]
        public long resourceDuration;
        [DataMember]
        public List<string> resourceErrors = new List<string>();
    }
}

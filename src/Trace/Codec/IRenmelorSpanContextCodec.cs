/*
 * Injects a span context into a carrier of type C and extracts it again, for an OpenTracing
 * format.
 */
using OpenTracing.Propagation;
using Renmelor.Agent.Trace.Model;

namespace Renmelor.Agent.Trace.Codec
{
    interface IRenmelorSpanContextCodec<C>
    {
        IFormat<C> getFormat();

        void inject(IRenmelorSpanContext spanContext, C carrier);

        IRenmelorSpanContext extract(C carrier);
    }
}

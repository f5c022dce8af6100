/*
 * Base sampler; by default the argument overload ignores its argument.
 */
namespace Renmelor.Agent.Lambda.Sample
{
    public abstract class Sampler
    {
        public abstract bool IsSampled();

        public virtual bool IsSampled(object o)
        {
            return IsSampled();
        }
    }
}

/*
 * Adds writes and removals of string properties to the read-only accessor.
 */
namespace Renmelor.Agent.Core.Property
{
    interface IMutablePropertyAccessor : IPropertyAccessor
    {
        string PutProperty(string propName, string propValue);

        string RemoveProperty(string propName);
    }
}

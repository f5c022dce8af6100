/*
 * Reads named string properties and converts them to typed values.
 */
using System.Collections.Generic;

namespace Renmelor.Agent.Core.Property
{
    interface IPropertyAccessor
    {
        string GetProperty(string propName);

        Dictionary<string, string> GetProperties();

        /// <summary>
        /// Returns a nullable bool, so a caller has to handle null as well as true and false.
        /// </summary>
        bool? HasProperty(string propName);

        /// <summary>
        /// Each typed getter comes in a pair: one returns a nullable value, the other takes a
        /// default.
        /// </summary>
        string GetProperty(string propName, string defaultPropValue);

        bool? GetBoolProperty(string propName);

        bool GetBoolProperty(string propName, bool defaultPropValue);

        int? GetIntegerProperty(string propName);

        int GetIntegerProperty(string propName, int defaultPropValue);

        long? GetLongProperty(string propName);

        /// <summary>
        /// Unlike the bool and int forms, the long, float and double overloads that take a default
        /// still return a nullable type.
        /// </summary>
        long? GetLongProperty(string propName, long defaultPropValue);

        float? GetFloatProperty(string propName);

        float? GetFloatProperty(string propName, float defaultPropValue);

        double? GetDoubleProperty(string propName);

        double? GetDoubleProperty(string propName, double defaultPropValue);
    }
}

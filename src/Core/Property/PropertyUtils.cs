/*
 * Reads settings from environment variables, turning a property name into a variable name by
 * replacing dots with underscores. Blank values become null, so the typed readers and their
 * callers can fall back to defaults.
 */
using System;

namespace Renmelor.Agent.Core.Property
{
    /// <summary>
    /// Reads the agent's settings. A property named "renmelor.agent.a.b" is read from the
    /// environment variable "renmelor_agent_a_b".
    /// </summary>
    public static class PropertyUtils
    {
        public static string GetProperty(string propName)
        {
            // Only dots are replaced and letters keep their case, so "a.B" is read from "a_B".
            string value = Environment.GetEnvironmentVariable(propName.Replace('.', '_'));
            // Whitespace-only counts as unset; otherwise the surrounding spaces are trimmed, so "
            // 42 " later parses as 42.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public static bool? GetBoolProperty(string propName)
        {
            bool value;
            // Only "true" or "false" in any case parse; "1", "yes" or an unset property give null.
            return bool.TryParse(GetProperty(propName), out value) ? value : (bool?)null;
        }

        public static bool GetBoolProperty(string propName, bool defaultPropValue)
        {
            // The default covers both an unset and an unparsable value.
            return GetBoolProperty(propName) ?? defaultPropValue;
        }

        public static int? GetIntegerProperty(string propName)
        {
            int value;
            // Values with a decimal point or outside the int range give null rather than throwing.
            return int.TryParse(GetProperty(propName), out value) ? value : (int?)null;
        }

        public static long? GetLongProperty(string propName)
        {
            long value;
            // Same rules as the int reader, with the wider long range.
            return long.TryParse(GetProperty(propName), out value) ? value : (long?)null;
        }
    }
}

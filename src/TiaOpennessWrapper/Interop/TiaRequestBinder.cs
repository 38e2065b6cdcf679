/*
 * Reads typed values out of a parameter object, which is consulted only when it is an
 * IDictionary<string, object>. Any other object, a missing key or a null entry makes GetValue
 * return null, which leads to the caller's default. Values are turned into text with
 * Convert.ToString and the invariant culture, so numbers never carry local separators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace TiaOpennessWrapper.Interop
{
    /// <summary>
    /// Reads named values from the parameter bag the front end sends (a string-keyed dictionary).
    /// </summary>
    internal static class TiaRequestBinder
    {
        internal static string GetRequiredString(object parameters, string name)
        {
            string value = GetOptionalString(parameters, name, null);
            // An empty string counts as missing: "" throws ArgumentException, with the parameter
            // name as both the message suffix and the ParamName.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("Missing required parameter: " + name, name);
            return value;
        }

        internal static string GetOptionalString(object parameters, string name, string defaultValue = null)
        {
            object raw = GetValue(parameters, name);
            return raw == null ? defaultValue : Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        internal static bool GetOptionalBool(object parameters, string name, bool defaultValue = false)
        {
            object raw = GetValue(parameters, name);
            // A real bool is taken as it is. Other values go through text, so "false" gives false,
            // while 0 or "no" fall back to the default.
            if (raw is bool b) return b;
            bool parsed;
            return raw != null && bool.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out parsed) ? parsed : defaultValue;
        }

        internal static int GetOptionalInt(object parameters, string name, int defaultValue = 0)
        {
            return (int)GetOptionalLong(parameters, name, defaultValue);
        }

        internal static long GetOptionalLong(object parameters, string name, long defaultValue = 0)
        {
            object raw = GetValue(parameters, name);
            double number;
            // Text is parsed as a double and then cast, so "3.9" truncates to 3 and "-2.5" to -2.
            // A bool, null or unparsable text returns the default instead of 1 or 0.
            if (raw == null || raw is bool || !double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return defaultValue;
            return (long)number;
        }

        internal static string[] GetOptionalStringArray(object parameters, string name)
        {
            object raw = GetValue(parameters, name);
            List<string> values = new List<string>();
            // A string is itself enumerable, so it is excluded here; a lone "abc" gives an empty
            // result rather than three one-letter entries.
            if (raw is IEnumerable items && !(raw is string))
            {
                foreach (object item in items)
                {
                    if (item != null) values.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
                }
            }
            return values.ToArray();
        }

        private static object GetValue(object parameters, string name)
        {
            object raw;
            return parameters is IDictionary<string, object> dict && dict.TryGetValue(name, out raw) ? raw : null;
        }
    }

    /// <summary>An error answer, in the shape of an anonymous { success, error, details }.</summary>
    internal sealed class ErrorResult<TSuccess, TError, TDetails>(TSuccess success, TError error, TDetails details)
    {
        public TSuccess success { get; } = success;

        public TError error { get; } = error;

        public TDetails details { get; } = details;
    }
}

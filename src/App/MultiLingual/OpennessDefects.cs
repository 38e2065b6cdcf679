using System;
using System.Collections.Generic;

namespace App.MultiLingual
{
    /// <summary>Knowledge the callers cannot see: which properties TIA Portal Openness must leave alone.</summary>
    internal static class OpennessDefects
    {
        /// <summary>
        /// Written in place of a value for each property listed in DefectiveProperties.
        /// </summary>
        internal const string NotExportedMessage = "not exported - TIA Portal V21 closes itself when Openness reads this value (a TIA Portal defect)";

        private const string ScriptDynamizationTypeName = "ScriptDynamization";

        /// <summary>Per type, the properties TIA Portal closes itself on when Openness reads them.</summary>
        private static readonly Dictionary<string, string[]> DefectiveProperties = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["HmiSystemDiagnosisControlScriptColumnPart"] = new[] { "SystemDiagnosisControlScriptBlock" },
        };

        /// <summary>The properties of a script dynamization of an event handler that are left out.</summary>
        private static readonly string[] EventHandlerScriptProperties = { "DynamizationType", "PropertyName" };

        /// <summary>
        /// One shared empty result for every type without skipped properties.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NoSkippedProperties = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The properties of a type that are not read, each with the text written in its place (null: left out without a text).
        /// </summary>
        internal static IReadOnlyDictionary<string, string> GetSkippedProperties(string typeName, string ownerTypeName)
        {
            // Stays null until one of the two rules below has something to skip.
            Dictionary<string, string> skipped = null;
            string[] properties;
            if (DefectiveProperties.TryGetValue(typeName, out properties))
            {
                skipped = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string property in properties)
                {
                    skipped[property] = NotExportedMessage;
                }
            }

            // Applies only when the owner is an event handler; the same dynamization under any
            // other owner keeps these properties.
            if (typeName == ScriptDynamizationTypeName && IsEventHandlerType(ownerTypeName))
            {
                if (skipped == null)
                {
                    skipped = new Dictionary<string, string>(StringComparer.Ordinal);
                }

                foreach (string property in EventHandlerScriptProperties)
                {
                    // A null text means the property is left out with no placeholder written,
                    // unlike the defect entries above.
                    skipped[property] = null;
                }
            }

            return skipped ?? NoSkippedProperties;
        }

        internal static bool IsSkippedProperty(string typeName, string propertyName)
        {
            string[] properties;
            // Checks the defect table only; the event-handler script properties do not count here.
            return DefectiveProperties.TryGetValue(typeName, out properties) && Array.IndexOf(properties, propertyName) >= 0;
        }

        internal static bool IsDefectiveBlockType(string typeName)
        {
            return DefectiveProperties.ContainsKey(typeName);
        }

        internal static bool IsEventHandlerType(string typeName)
        {
            // Ordinal and case-sensitive; a null type name is not an event handler.
            return typeName != null && typeName.EndsWith("EventHandler", StringComparison.Ordinal);
        }

        /// <summary><c>true</c> when the exception or one of its inner exceptions is a NonRecoverableException.</summary>
        internal static bool IsNonRecoverableException(Exception error)
        {
            // Only the InnerException chain is followed; for an AggregateException that means its
            // first inner exception only.
            for (Exception current = error; current != null; current = current.InnerException)
            {
                // Compared by simple type name, so a type of that name in any namespace counts.
                if (current.GetType().Name == "NonRecoverableException")
                {
                    return true;
                }
            }

            return false;
        }

        internal static string BuildDefectMessage(string propertyName, string typeName)
        {
            return "TIA Portal closed itself while Openness read " + propertyName + " (" + typeName + ") - a TIA Portal defect the add-on cannot catch. " +
                   "Start TIA Portal again and open the project; unsaved changes in TIA Portal are lost. Report the object to PelsaRo so the add-on can skip it.";
        }
    }
}

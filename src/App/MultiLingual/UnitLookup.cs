/*
 * Finds the unit group of a PlcSoftware node by reflection and exposes its standard and safety
 * units as UnitEntry wrappers. TryGetUnitGroup first looks for a PlcUnitProvider type among the
 * loaded assemblies and asks the software for that service. If that fails, it reads the
 * "UnitGroup" composition instead. Enumeration, lookup by name, find-or-create and attribute
 * updates all start from that group and its "Units" and "SafetyUnits" collections. UnitEntry
 * copies a unit's attributes when it is built, so later changes made through SetUnitAttributes do
 * not show in entries that already exist. Most reflection and attribute failures turn into null,
 * false or a message string, but an error from unit creation is rethrown to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace App.MultiLingual
{
    /// <summary>
    /// Unified wrapper over the software units (standard and safety) of the
    /// UnitGroup associated with a PlcSoftware node. All access goes through
    /// reflection and the IEngineeringObject attribute API.
    /// </summary>
    internal static class UnitLookup
    {
        /// <summary>
        /// Discriminates standard-typesystem units from safety-typesystem units.
        /// Pass no value (or use default(UnitKind?)) to search both kinds.
        /// </summary>
        public enum UnitKind { Standard = 0, Safety = 1 }

        /// <summary>
        /// A unit found in or created under the UnitGroup, together with its kind
        /// and the attributes read when it was wrapped.
        /// </summary>
        public sealed class UnitEntry
        {
            /// <summary>
            /// Never null: the constructor puts "" in place of a missing or non-string Name, so the
            /// ordinal comparison in FindUnit needs no null handling.
            /// </summary>
            private readonly string name;
            /// <summary>
            /// Author, comment and namespace preset may be null when the attribute is absent,
            /// unreadable or, for author and preset, not a string.
            /// </summary>
            private readonly string author;
            private readonly string comment;
            private readonly string namespacePreset;
            private readonly UnitKind kind;
            /// <summary>
            /// The underlying engine object, used by the group accessors and by DeleteUnit; the
            /// constructor rejects null.
            /// </summary>
            private readonly object unitObject;

            public string Name
            {
                get { return name; }
            }

            public string GetAuthor()
            {
                return author;
            }

            public string GetComment()
            {
                return comment;
            }

            public string GetNamespacePreset()
            {
                return namespacePreset;
            }

            public UnitKind GetKind()
            {
                return kind;
            }

            internal object UnitObject
            {
                get { return unitObject; }
            }

            internal UnitEntry(object unitObject, UnitKind kind)
            {
                this.unitObject = unitObject ?? throw new ArgumentNullException("unitObject");
                this.kind = kind;
                name = GetStringAttribute(unitObject, "Name") ?? "";
                author = GetStringAttribute(unitObject, "Author");
                // Comment goes through GetAttributeAsText, so a non-string value is kept as its
                // ToString text instead of becoming null as it would with GetStringAttribute.
                comment = GetAttributeAsText(unitObject, "Comment");
                namespacePreset = GetStringAttribute(unitObject, "NamespacePreset");
            }

            /// <summary>
            /// Read by reflection; the result is null when the unit type has no such property, the
            /// getter throws, or the value is not of the requested type.
            /// </summary>
            public PlcBlockGroup BlockGroup()
            {
                return GetPropertyValue<PlcBlockGroup>(UnitObject, "BlockGroup");
            }

            public PlcTypeGroup TypeGroup()
            {
                return GetPropertyValue<PlcTypeGroup>(UnitObject, "TypeGroup");
            }

            public PlcTagTableGroup TagTableGroup()
            {
                return GetPropertyValue<PlcTagTableGroup>(UnitObject, "TagTableGroup");
            }

            public PlcExternalSourceSystemGroup ExternalSourceGroup()
            {
                return GetPropertyValue<PlcExternalSourceSystemGroup>(UnitObject, "ExternalSourceGroup");
            }
        }

        /// <summary>
        /// Resolve a CLI scope string ("plc", "safety") to a UnitKind, or null when
        /// the input does not name a specific kind (callers should search both).
        /// Comparison is case-insensitive and tolerates surrounding whitespace.
        /// </summary>
        public static UnitKind? ParseKind(string value)
        {
            // A null, empty or blank value means "no specific kind", the same result as an
            // unrecognised word.
            if (string.IsNullOrWhiteSpace(value))
            {
                return default(UnitKind?);
            }
            // Example: " Fail-Safe " becomes "fail-safe" and maps to Safety, "Normal" maps to
            // Standard, and "hmi" falls through to null.
            string b = value.Trim().ToLowerInvariant();
            if (b == "safety" || b == "safe" || b == "f" || b == "fail-safe")
            {
                return UnitKind.Safety;
            }
            if (b == "plc" || b == "standard" || b == "normal")
            {
                return UnitKind.Standard;
            }
            return default(UnitKind?);
        }

        /// <summary>
        /// Returns true when a UnitGroup can be resolved for the given PlcSoftware.
        /// </summary>
        public static bool HasUnitGroup(PlcSoftware plcSoftware)
        {
            if (plcSoftware == null)
            {
                return false;
            }
            try
            {
                return TryGetUnitGroup(plcSoftware) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enumerate every unit (Units + SafetyUnits) of the UnitGroup. Each result
        /// carries its kind.
        /// </summary>
        public static IEnumerable<UnitEntry> EnumerateUnits(PlcSoftware plcSoftware)
        {
            // Because this is an iterator, the group lookup runs only when enumeration starts, and
            // each enumeration rewraps every unit with freshly read attributes.
            object group = TryGetUnitGroup(plcSoftware);
            if (group == null)
            {
                yield break;
            }
            // Standard units are always yielded before safety units, and that order decides which
            // unit FindUnit returns when names collide.
            foreach (object item in EnumerateProperty(group, "Units"))
            {
                yield return new UnitEntry(item, UnitKind.Standard);
            }
            foreach (object item in EnumerateProperty(group, "SafetyUnits"))
            {
                yield return new UnitEntry(item, UnitKind.Safety);
            }
        }

        /// <summary>
        /// Resolve a single unit by name. kind = null searches both standard and
        /// safety subgroups; an explicit UnitKind restricts the search. Returns
        /// null when no match exists (the caller decides whether to create one).
        /// </summary>
        public static UnitEntry FindUnit(PlcSoftware plcSoftware, string unitName, UnitKind? kind = default(UnitKind?))
        {
            // A null or empty name returns before any reflection is done.
            if (string.IsNullOrEmpty(unitName))
            {
                return null;
            }
            foreach (UnitEntry current in EnumerateUnits(plcSoftware))
            {
                // Matching is case-sensitive. Example: with kind null and both a standard and a
                // safety unit named "Motor", the standard one is returned because it is enumerated
                // first.
                if ((!kind.HasValue || current.GetKind() == kind.Value) && string.Equals(current.Name, unitName, StringComparison.Ordinal))
                {
                    return current;
                }
            }
            return null;
        }

        /// <summary>
        /// Find or create a unit by name and kind. Returns null when there is
        /// no UnitGroup or creation is not available; an error raised by the
        /// creation itself is rethrown to the caller.
        /// </summary>
        public static UnitEntry FindOrCreateUnit(PlcSoftware plcSoftware, string unitName, UnitKind? kind = default(UnitKind?))
        {
            UnitEntry unitEntry = FindUnit(plcSoftware, unitName, kind);
            if (unitEntry != null)
            {
                return unitEntry;
            }
            // The group is resolved again here because FindUnit does not return it.
            object unitGroup = TryGetUnitGroup(plcSoftware);
            if (unitGroup == null)
            {
                return null;
            }
            // A null kind defaults to Standard (value 0), so a unit created with no kind goes into
            // "Units" and is tagged Standard below.
            string subgroupName = (kind.GetValueOrDefault() == UnitKind.Safety ? "SafetyUnits" : "Units");
            object subgroup = GetPropertyValue<object>(unitGroup, subgroupName);
            if (subgroup == null)
            {
                return null;
            }
            // Only a public Create overload taking exactly one string is used; any other signature
            // leads to a null return.
            MethodInfo method = subgroup.GetType().GetMethod("Create", new Type[1] { typeof(string) });
            if (method == null)
            {
                return null;
            }
            try
            {
                object unitObject = method.Invoke(subgroup, new object[1] { unitName });
                return (unitObject != null) ? new UnitEntry(unitObject, kind.GetValueOrDefault()) : null;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Delete a unit. Returns null on success, otherwise the failure message,
        /// without having to wrap each path in a try/catch.
        /// </summary>
        public static string DeleteUnit(UnitEntry unit)
        {
            try
            {
                // Only a public, parameterless instance Delete method is accepted.
                MethodInfo method = unit.UnitObject.GetType().GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    return "Delete() is not available on the unit object";
                }
                // After deletion the UnitEntry still holds the object reference and its copied
                // attribute values.
                method.Invoke(unit.UnitObject, null);
                return null;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // The message of the exception thrown inside Delete is returned instead of the
                // message of the reflection wrapper.
                return ex.InnerException.Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Update Author / Comment / NamespacePreset on a unit through the
        /// IEngineeringObject.SetAttribute API.
        /// </summary>
        public static bool SetUnitAttributes(PlcSoftware plcSoftware, string unitName, UnitKind? kind, string author = null, string comment = null, string namespacePreset = null)
        {
            // Returns true if at least one attribute was written. A null argument leaves that
            // attribute untouched, while an empty string is written.
            bool anySet = false;
            UnitEntry unitEntry = FindUnit(plcSoftware, unitName, kind);
            if (unitEntry == null)
            {
                return false;
            }
            // A unit that does not expose the attribute API is reported as false, the same result
            // as a unit that is not found.
            if (!(unitEntry.UnitObject is IEngineeringObject engineeringObject))
            {
                return false;
            }
            // The non-short-circuit |= makes all three writes happen even after an earlier one
            // succeeds. Example: author "A", comment null and a preset write that throws give
            // true, and only Author changes.
            anySet |= TrySetAttribute(engineeringObject, "Author", author);
            anySet |= TrySetAttribute(engineeringObject, "Comment", comment);
            anySet |= TrySetAttribute(engineeringObject, "NamespacePreset", namespacePreset);
            return anySet;
        }

        /// <summary>
        /// Reports false when there is no value to write or when SetAttribute throws, so one failed
        /// attribute does not stop the others.
        /// </summary>
        private static bool TrySetAttribute(IEngineeringObject engineeringObject, string attributeName, object value)
        {
            if (value == null)
            {
                return false;
            }
            try
            {
                engineeringObject.SetAttribute(attributeName, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the provider route first and then the composition route. Exceptions from either
        /// route are swallowed, so the result is either the group or null.
        /// </summary>
        private static object TryGetUnitGroup(PlcSoftware plcSoftware)
        {
            if (plcSoftware == null)
            {
                return null;
            }
            try
            {
                // Picks the first public generic method definition named GetService, to be closed
                // over the provider type below.
                MethodInfo methodInfo = plcSoftware.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition);
                if (methodInfo != null)
                {
                    // Searches every loaded assembly for the provider type by its full name, so no
                    // compile-time reference is needed. An assembly whose GetType throws is
                    // skipped, and the first match wins.
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly =>
                    {
                        try
                        {
                            return assembly.GetType("Siemens.Engineering.SW.Units.PlcUnitProvider", false);
                        }
                        catch
                        {
                            return null;
                        }
                    }).FirstOrDefault(t => t != null);
                    if (type != null)
                    {
                        // Calls GetService<PlcUnitProvider>() with no arguments; a null provider
                        // falls through to the composition route.
                        object provider = methodInfo.MakeGenericMethod(type).Invoke(plcSoftware, null);
                        if (provider != null)
                        {
                            // A missing UnitGroup property or a null value also falls through to
                            // the composition route.
                            object unitGroup = type.GetProperty("UnitGroup", BindingFlags.Instance | BindingFlags.Public)?.GetValue(provider);
                            if (unitGroup != null)
                            {
                                return unitGroup;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached when the provider route fails for any reason, including exceptions ignored
            // by the empty catch above.
            try
            {
                IEngineeringObject engineeringObject = plcSoftware;
                if (engineeringObject == null)
                {
                    return null;
                }
                // Asks the engine object for the "UnitGroup" composition by name; an exception
                // here gives null.
                return engineeringObject.GetComposition("UnitGroup");
            }
            catch
            {
                return null;
            }
        }

        private static IEnumerable<object> EnumerateProperty(object source, string propertyName)
        {
            // A missing property, or a value that is not IEnumerable, yields nothing instead of
            // failing.
            if (!(GetPropertyValue<object>(source, propertyName) is IEnumerable enumerable))
            {
                yield break;
            }
            foreach (object current in enumerable)
            {
                // Null items are skipped, so the UnitEntry constructor never gets null from
                // EnumerateUnits.
                if (current != null)
                {
                    yield return current;
                }
            }
        }

        /// <summary>
        /// FlattenHierarchy lets static public members of base types match too. The `as T` cast
        /// turns a type mismatch into null, just as a missing property or a throwing getter does.
        /// </summary>
        private static T GetPropertyValue<T>(object source, string propertyName) where T : class
        {
            if (source == null)
            {
                return default(T);
            }
            PropertyInfo property = source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            if (property == null)
            {
                return default(T);
            }
            try
            {
                return property.GetValue(source) as T;
            }
            catch
            {
                return default(T);
            }
        }

        private static string GetStringAttribute(object source, string attributeName)
        {
            try
            {
                IEngineeringObject engineeringObject = source as IEngineeringObject;
                // Returns null for any value that is not a string, for example a number.
                return (engineeringObject != null) ? (engineeringObject.GetAttribute(attributeName) as string) : null;
            }
            catch
            {
                return null;
            }
        }

        private static string GetAttributeAsText(object source, string attributeName)
        {
            try
            {
                IEngineeringObject engineeringObject = source as IEngineeringObject;
                if (engineeringObject == null)
                {
                    return null;
                }
                object value = engineeringObject.GetAttribute(attributeName);
                // Example: the string "Pump" is returned as is, a value of 5 becomes "5", and null
                // stays null.
                return (value is string text) ? text : ((value != null) ? value.ToString() : null);
            }
            catch
            {
                return null;
            }
        }
    }
}

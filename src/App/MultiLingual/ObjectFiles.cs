/*
 * Builds, reads and locates JSON files of HMI objects. CreateObjectsEnvelope wraps items in an
 * envelope dictionary. ReadObjectsFile parses a file back and throws InvalidDataException unless
 * it has the expected format string, a kind, an items list and, for a tag table, a name. Kind,
 * Name, GetGroupPath and GetItems read envelope fields with fallbacks instead of throwing.
 * BuildObjectsFilePath places a tag table under HMI Tags with one folder per group, and
 * GetPathSegmentsAfter recovers those folders from a path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.MultiLingual
{
    /// <summary>The JSON form of HMI objects. An object list is an envelope object:
    ///   { "format": "pelsaro.wincc-unified.objects", "formatVersion": 1, "kind": "TagTable" | ...,
    ///     "device": &lt;name&gt;, "tiaPortalVersion": &lt;version&gt;, "items": [ ... ] }
    /// A tag table also carries "name" (the tag table's name); "groupPath" (a list of names - the folders it
    /// lies in) is written when it is given.</summary>
    internal static class ObjectFiles
    {
        internal const string ObjectsFormat = "pelsaro.wincc-unified.objects";
        internal const int FormatVersion = 1;
        internal const string TagTableKind = "TagTable";
        internal const string RuntimeSettingsKind = "RuntimeSettings";
        internal const string RuntimeSettingsFileName = "Runtime settings.json";
        internal const string HmiTagsFolder = "HMI Tags";

        /// <summary>The kinds of device objects and the files they are kept in, relative to the device folder.</summary>
        internal static readonly IReadOnlyList<CatalogEntry> Catalog = new[]
        {
            new CatalogEntry("Connections", Path.Combine("Connections", "Connections.json"), true),
            new CatalogEntry("AlarmLogs", Path.Combine("Logs", "Alarm logs.json"), true),
            new CatalogEntry("DataLogs", Path.Combine("Logs", "Data logs.json"), true),
            new CatalogEntry("AlarmClasses", Path.Combine("Alarms", "Alarm classes.json"), true),
            new CatalogEntry("AnalogAlarms", Path.Combine("Alarms", "Analog alarms.json"), true),
            new CatalogEntry("DiscreteAlarms", Path.Combine("Alarms", "Discrete alarms.json"), true),
            new CatalogEntry("OpcUaAlarmTypes", Path.Combine("Alarms", "OPC UA alarm types.json"), false),
        };

        /// <summary>
        /// One row of Catalog: the kind name, the file path relative to the device folder, and a
        /// required flag, all fixed at construction.
        /// </summary>
        internal sealed class CatalogEntry
        {
            private readonly string name;
            private readonly string relativePath;
            private readonly bool isRequired;

            internal CatalogEntry(string name, string relativePath, bool isRequired)
            {
                this.name = name;
                this.relativePath = relativePath;
                this.isRequired = isRequired;
            }

            internal string Name { get { return name; } }
            internal string RelativePath { get { return relativePath; } }
            internal bool IsRequired { get { return isRequired; } }
        }
        /// <summary>
        /// Matches case-sensitively and returns null for an unknown kind, so callers must check the
        /// result.
        /// </summary>
        internal static CatalogEntry FindCatalogEntry(string name)
        {
            return Catalog.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.Ordinal));
        }

        internal static Dictionary<string, object> CreateObjectsEnvelope(
            string kind,
            string device,
            int tiaPortalVersion,
            IList<Dictionary<string, object>> items,
            string name = null,
            IList<string> groupPath = null)
        {
            Dictionary<string, object> envelope = new Dictionary<string, object>
            {
                ["format"] = ObjectsFormat,
                ["formatVersion"] = FormatVersion,
                ["kind"] = kind,
            };
            // name and groupPath are added only when given, so an envelope without them reads back
            // as a null Name and an empty GetGroupPath.
            if (name != null)
            {
                envelope["name"] = name;
            }
            if (groupPath != null)
            {
                envelope["groupPath"] = groupPath;
            }
            envelope["device"] = device;
            envelope["tiaPortalVersion"] = tiaPortalVersion;
            envelope["items"] = items;
            return envelope;
        }

        /// <summary>Reads and checks an HMI objects file; throws a plain InvalidDataException when it is not one.</summary>
        internal static Dictionary<string, object> ReadObjectsFile(string jsonPath)
        {
            // DateParseHandling.None keeps date-like strings as plain strings. Anything that does
            // not convert to a dictionary leaves envelope null and is rejected below.
            Dictionary<string, object> envelope = ScreenFile.ConvertJsonToken(JToken.ReadFrom(new JsonTextReader(new StringReader(File.ReadAllText(jsonPath, Encoding.UTF8))) { DateParseHandling = DateParseHandling.None })) as Dictionary<string, object>;
            if (envelope == null)
            {
                throw new InvalidDataException(Path.GetFileName(jsonPath) + " is not a JSON object");
            }
            // A missing or non-string format becomes null and is reported as missing in the
            // message.
            string format = envelope.TryGetValue("format", out object formatValue) ? formatValue as string : null;
            if (format != ObjectsFormat)
            {
                throw new InvalidDataException(Path.GetFileName(jsonPath) + " is not a WinCC Unified objects file of PelsaRo Import for TiaPortal (format '" + (format ?? "missing") + "')");
            }
            if (string.IsNullOrEmpty(Kind(envelope)))
            {
                throw new InvalidDataException(Path.GetFileName(jsonPath) + " names no kind of objects");
            }
            // items must be a list, and every entry must pass ScreenFile.IsTypedNode; an empty
            // list passes.
            if (!(envelope.TryGetValue("items", out object itemsValue) && itemsValue is IList items && items.Cast<object>().All(ScreenFile.IsTypedNode)))
            {
                throw new InvalidDataException(Path.GetFileName(jsonPath) + " has no list of objects (items)");
            }
            if (Kind(envelope) == TagTableKind && string.IsNullOrEmpty(Name(envelope)))
            {
                throw new InvalidDataException(Path.GetFileName(jsonPath) + " names no tag table");
            }
            return envelope;
        }

        internal static string Kind(IDictionary<string, object> envelope)
        {
            // Gives an empty string, never null, when kind is absent or not a string, so callers
            // can test with IsNullOrEmpty and compare with ==.
            return envelope.TryGetValue("kind", out object kindValue) ? (kindValue as string ?? "") : "";
        }

        internal static string Name(IDictionary<string, object> envelope)
        {
            // Unlike Kind, returns null when name is absent or not a string.
            return envelope.TryGetValue("name", out object nameValue) ? nameValue as string : null;
        }

        internal static List<string> GetGroupPath(IDictionary<string, object> envelope)
        {
            // A string is itself enumerable by characters, so it is excluded and gives an empty
            // path. Null or empty entries are dropped, so ["A", "", null] gives ["A"].
            return envelope.TryGetValue("groupPath", out object groupPathValue)
                   && groupPathValue is IEnumerable groupPath && !(groupPathValue is string)
                ? groupPath.Cast<object>().Select(each => Convert.ToString(each) ?? "").Where(each => each.Length > 0).ToList()
                : new List<string>();
        }

        internal static List<Dictionary<string, object>> GetItems(IDictionary<string, object> envelope)
        {
            // Entries that are not dictionaries are dropped, and a missing or non-enumerable items
            // value gives an empty list.
            return envelope.TryGetValue("items", out object itemsValue) && itemsValue is IEnumerable items
                ? items.Cast<object>().OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
        }

        /// <summary>The file a tag table lies (or is to lie) in: a folder per group.</summary>
        internal static string BuildObjectsFilePath(string root, IEnumerable<string> groupPath, string tableName)
        {
            // For groups A and B and table T, this gives root/HMI Tags/A/B/ followed by T and the
            // JSON extension. Every name is first passed through ScreenFile.SanitizeFileName.
            List<string> parts = new List<string> { root, HmiTagsFolder };
            parts.AddRange(groupPath.Select(ScreenFile.SanitizeFileName));
            parts.Add(ScreenFile.SanitizeFileName(tableName) + ScreenFile.JsonFileExtension);
            return Path.Combine(parts.ToArray());
        }

        /// <summary>The folders between the last folder of the given name and the file itself; empty when the path
        /// holds no such folder.</summary>
        internal static List<string> GetPathSegmentsAfter(string filePath, string root)
        {
            // Splitting on both separator kinds with empty entries removed means doubled or
            // trailing separators add no segments.
            string[] parts = Path.GetFullPath(filePath).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // Starting at the second-to-last part keeps the file name from matching, and searching
            // backwards makes the last folder of that name win.
            for (int index = parts.Length - 2; index >= 0; index--)
            {
                if (string.Equals(parts[index], root, StringComparison.OrdinalIgnoreCase))
                {
                    // For C:\Out\HMI Tags\A\B\T.json with root HMI Tags, the match is at index 2
                    // of six parts, so Skip(3).Take(2) gives A and B.
                    return parts.Skip(index + 1).Take(parts.Length - index - 2).ToList();
                }
            }
            return new List<string>();
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.MultiLingual;

/// <summary>
/// Builds the <c>_unit.json</c> metadata file of a unit. The file is only
/// rewritten (with a fresh <c>exportedAt</c>) when its content actually
/// changed.
/// </summary>
internal static class UnitMetadataWriter
{
    internal const string MetadataFileName = "_unit.json";

    /// <summary>
    /// Builds the content for a metadata file from its parts.
    /// Returns <c>null</c> when the existing content already describes the
    /// same name/kind/author/comment/namespace preset and should be kept;
    /// returns the JSON to write (with a fresh <c>exportedAt</c>) otherwise.
    /// Missing or unparsable existing content always means "write". Author,
    /// comment and namespace preset may be null (written as JSON null).
    /// </summary>
    internal static string? BuildMetadataJson(string? existingJson, string name, string kind,
        string? author, string? comment, string? namespacePreset, DateTime now)
    {
        // The same keys are built in the same order as a freshly written file, so DeepEquals
        // compares like with like; a null part becomes an explicit JSON null rather than a missing
        // key.
        JObject want = new()
        {
            ["name"] = ToToken(name),
            ["kind"] = ToToken(kind),
            ["author"] = ToToken(author),
            ["comment"] = ToToken(comment),
            ["namespacePreset"] = ToToken(namespacePreset)
        };

        if (!string.IsNullOrEmpty(existingJson))
        {
            try
            {
                using JsonTextReader reader = new(new StringReader(existingJson))
                {
                    DateParseHandling = DateParseHandling.None
                };
                // DateParseHandling.None keeps date-like strings as strings, so a comment that
                // looks like a date still compares equal to the string in want.
                JObject existing = JObject.Load(reader);
                // exportedAt changes on every write, so it is dropped before comparing; any other
                // extra key in the existing file makes it differ and forces a rewrite.
                existing.Remove("exportedAt");
                if (JToken.DeepEquals(existing, want))
                    return null;
            }
            catch (JsonReaderException) { }
        }

        // Round-trip format, e.g. 2024-01-02T03:04:05.0000000 plus an offset when now is local.
        want["exportedAt"] = now.ToString("o", CultureInfo.InvariantCulture);
        return want.ToString(Formatting.Indented);
    }

    private static JToken ToToken(string? value) =>
        value is null ? JValue.CreateNull() : new JValue(value);
}

/*
 * Decides whether two AML files hold the same data by reducing each to a canonical string and
 * comparing the strings. Normalize works on a copy. It strips the root FileName attribute and
 * every LastWritingDateTime element, then renames IDs and RefPartnerSide references in sequence,
 * so exports that differ only in those values compare equal. FindDeviceNames is a separate query
 * over a loaded document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace App.MultiLingual
{
    /// <summary>
    /// Comparison logic for AML exports: drop the volatile FileName attribute
    /// and LastWritingDateTime elements, and renormalise ID references in
    /// document order before comparing two documents.
    /// </summary>
    internal static class AmlDocuments
    {
        // LastWritingDateTime is a TIA save timestamp: rewritten on every save,
        // never part of the data.
        internal static bool AreEquivalent(string candidatePath, string baselinePath)
        {
            // Both files are parsed in full and load errors propagate. The comparison is ordinal,
            // on the unindented markup of the root element without the XML declaration.
            return Normalize(XDocument.Load(candidatePath)) == Normalize(XDocument.Load(baselinePath));
        }

        internal static string Normalize(XDocument source)
        {
            // Deep copy, so the caller's document is left unchanged by the removals and renaming
            // below.
            XDocument document = new XDocument(source);
            XElement root = document.Root
                ?? throw new InvalidDataException("Empty AML document");

            XAttribute fileName = root.Attribute("FileName");
            fileName?.Remove();

            // Elements are matched by local name in any namespace. ToList is needed because
            // removing nodes while Descendants is still being enumerated would break the
            // enumeration.
            foreach (XElement element in document.Descendants()
                .Where(e => e.Name.LocalName == "LastWritingDateTime").ToList())
                element.Remove();

            // Renumber ID values (and every RefPartnerSide reference to them)
            // in document order.
            Dictionary<string, string> remap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // First pass: each distinct ID gets "id" plus its first-appearance index. For example,
            // IDs X, Y, x become id0, id1, id0, because the keys ignore case.
            foreach (XAttribute attribute in document.Descendants().Attributes("ID"))
                if (!remap.ContainsKey(attribute.Value))
                    remap[attribute.Value] = "id" + remap.Count;
            foreach (XAttribute attribute in document.Descendants().Attributes())
            {
                if (attribute.Name.LocalName == "ID")
                {
                    attribute.Value = remap[attribute.Value];
                }
                else if (attribute.Name.LocalName.StartsWith("RefPartnerSide", StringComparison.Ordinal))
                {
                    // A reference such as "Y:Port" maps only the part before the first colon,
                    // giving "id1:Port". A reference to an ID not in the map is left as it is.
                    string value = attribute.Value;
                    int colon = value.IndexOf(':');
                    string id = colon < 0 ? value : value.Substring(0, colon);
                    string mapped;
                    if (remap.TryGetValue(id, out mapped))
                        attribute.Value = colon < 0 ? mapped : mapped + value.Substring(colon);
                }
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        internal static List<string> FindDeviceNames(XDocument document)
        {
            // Only direct SupportedRoleClass children count. Results keep document order and
            // duplicates, and elements whose Name is missing or empty are dropped.
            return document.Descendants()
                .Where(e => e.Name.LocalName == "InternalElement")
                .Where(e => e.Elements().Any(c => c.Name.LocalName == "SupportedRoleClass"
                    && ((string)c.Attribute("RefRoleClassPath") ?? "")
                        .EndsWith("RoleClassLib/Device", StringComparison.Ordinal)))
                .Select(e => (string)e.Attribute("Name") ?? "")
                .Where(name => name.Length > 0)
                .ToList();
        }
    }
}

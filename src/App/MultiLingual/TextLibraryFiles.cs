using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.MultiLingual
{
    /// <summary>The YAML files of text and graphic lists: a library is kept as Name.hmi.yml or
    /// Name.TextLibrary.hmi.yml, its base name tells which kind of list it holds.</summary>
    internal static class TextLibraryFiles
    {
        /// <summary>The kinds of lists and the library base names they are kept under; the first is the default.</summary>
        internal static readonly IReadOnlyList<KeyValuePair<string, string>> ListKinds = new[]
        {
            new KeyValuePair<string, string>("HmiTextLists", "TextLists"),
            new KeyValuePair<string, string>("HmiGraphicLists", "GraphicLists"),
            new KeyValuePair<string, string>("HmiSystemTextLists", "SystemTextLists"),
        };

        internal const string TextAndGraphicListsFolder = "Text and graphic lists";
        internal const string HmiYamlExtension = ".hmi.yml";
        internal const string TextLibrarySuffix = ".TextLibrary";

        /// <summary>The library name of a text and graphic lists file, null when the file is none.</summary>
        internal static string GetLibraryBaseName(string filePath)
        {
            string name = Path.GetFileName(filePath);
            if (!name.EndsWith(HmiYamlExtension, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Both extension checks ignore case, so X.textlibrary.HMI.YML gives X.
            string document = name.Substring(0, name.Length - HmiYamlExtension.Length);
            return document.EndsWith(TextLibrarySuffix, StringComparison.OrdinalIgnoreCase)
                ? document.Substring(0, document.Length - TextLibrarySuffix.Length)
                : document;
        }

        internal static bool IsTextLibraryFile(string filePath)
        {
            return Path.GetFileName(filePath).EndsWith(TextLibrarySuffix + HmiYamlExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The kind of list a library file holds, from its library name, defaulting to text lists.</summary>
        internal static string GetListKind(string filePath)
        {
            string libraryName = GetLibraryBaseName(filePath);
            // KeyValuePair is a struct, so FirstOrDefault returns a pair with a null Key when
            // nothing matches, and ?? then falls back to text lists. A file that is not an
            // .hmi.yml has a null library name and so also gets text lists.
            return ListKinds.FirstOrDefault(
                each => string.Equals(each.Value, libraryName, StringComparison.OrdinalIgnoreCase)).Key
                ?? ListKinds[0].Key;
        }
    }
}

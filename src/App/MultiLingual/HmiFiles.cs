/*
 * Recognizes HMI object files by their .hmi.yml or .hmi.js suffix, ignoring case, and strips that
 * suffix to get a base name. It also reads at most the first 4096 characters of a YAML file to
 * check for a top-level ScriptModules key.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace App.MultiLingual
{
    /// <summary>HMI object files: YAML (.hmi.yml) and script (.hmi.js) files.</summary>
    internal static class HmiFiles
    {
        internal const string HmiYamlSuffix = ".hmi.yml";
        internal const string HmiJsSuffix = ".hmi.js";

        /// <summary>
        /// Multiline makes ^ match at every line start, so only a key in column zero counts; an
        /// indented ScriptModules: below another node does not.
        /// </summary>
        private static readonly Regex ScriptModulesPattern = new Regex(@"^ScriptModules\s*:", RegexOptions.Multiline);

        /// <summary>The file name without its HMI suffix (or without its extension when it has none).</summary>
        internal static string GetHmiBaseName(string filePath)
        {
            string name = Path.GetFileName(filePath);
            // For example, Main.hmi.yml and Main.hmi.js both give Main, while notes.txt matches
            // neither suffix and falls through to give notes.
            foreach (string suffix in new[] { HmiYamlSuffix, HmiJsSuffix })
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return name.Substring(0, name.Length - suffix.Length);
                }
            }
            return Path.GetFileNameWithoutExtension(name);
        }

        internal static bool IsHmiFile(string filePath)
        {
            return filePath.EndsWith(HmiYamlSuffix, StringComparison.OrdinalIgnoreCase)
                || filePath.EndsWith(HmiJsSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether an existing HMI YAML file holds a top-level 'ScriptModules:' node within its first 4096
        /// characters.</summary>
        internal static bool HasScriptModules(string filePath)
        {
            // A non-YAML path, a missing file or a read error all give false rather than throwing.
            if (!filePath.EndsWith(HmiYamlSuffix, StringComparison.OrdinalIgnoreCase) || !File.Exists(filePath))
            {
                return false;
            }
            try
            {
                using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8, true))
                {
                    char[] buffer = new char[4096];
                    // ReadBlock returns how many characters it read, so a file shorter than the
                    // buffer yields a shorter string with no trailing zero characters.
                    return ScriptModulesPattern.IsMatch(new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length)));
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}

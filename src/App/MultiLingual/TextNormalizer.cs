/*
 * Makes two texts comparable by turning every line ending into \n and trimming each line's end and
 * the whole text, then AreEquivalent compares the results ordinally.
 */
using System;
using System.Linq;

namespace App.MultiLingual
{
    public static class TextNormalizer
    {
        public static string NormalizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // CRLF must be replaced before a lone CR, or it would become two newlines; "a \r\nb"
            // becomes "a\nb".
            var lines = text.Replace("\r\n", "\n")
                           .Replace("\r", "\n")
                           .Split('\n')
                           .Select(line => line.TrimEnd());
            return string.Join("\n", lines).Trim();
        }

        /// <summary>
        /// A null input stays null, so it does not equal an empty one.
        /// </summary>
        public static bool AreEquivalent(string sclFileContent, string blockXmlContent)
        {
            // Normalize both contents before comparison
            string normalizedScl = NormalizeText(sclFileContent);
            string normalizedXml = NormalizeText(blockXmlContent);

            // Perform the comparison
            return string.Equals(normalizedScl, normalizedXml, StringComparison.Ordinal);
        }
    }
}

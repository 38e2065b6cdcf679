using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.MultiLingual
{
    /// <summary>Identifiers and sizes for the generated objects.</summary>
    internal static class UdtExporter
    {
        /// <summary>The instance and the parameter, each sanitized, joined by an underscore.</summary>
        internal static string MakeCompositeName(string instance, string parameter)
        {
            // For example "Tank 1" and "Level.%" give "Tank_1_Level__". Different inputs can give
            // the same name: "a b" and "a_b" both become "a_b".
            return SanitizeName(instance) + "_" + SanitizeName(parameter);
        }

        /// <summary>One identifier: ASCII letters, digits and underscores; every other character becomes an underscore.</summary>
        internal static string SanitizeName(string value)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(value.Length);
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // The check c < 128 is needed because char.IsLetterOrDigit also accepts non-ASCII
                // letters such as 'ä'.
                result.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_') ? c : '_');
            }

            // Empty or blank input gives "_", so the result is never an empty identifier.
            return result.Length > 0 ? result.ToString() : "_";
        }

        /// <summary>The size rounded up; the default size when the given one is not positive.</summary>
        internal static void CeilingSize(double pxWidth, double pxHeight,
            uint defaultWidth, uint defaultHeight, out uint width, out uint height)
        {
            // If either dimension is not positive, both fall back to the default together.
            if (pxWidth <= 0 || pxHeight <= 0)
            {
                width = defaultWidth;
                height = defaultHeight;
                return;
            }

            // For example 132.2 x 48 gives 133 x 48.
            width = (uint) Math.Ceiling(pxWidth);
            height = (uint) Math.Ceiling(pxHeight);
        }

        /// <summary>The size scaled down proportionally into the default size, never enlarged; the default size when the given one is not positive.</summary>
        internal static void ScaleToFit(double pxWidth, double pxHeight,
            uint defaultWidth, uint defaultHeight, out uint width, out uint height)
        {
            if (pxWidth <= 0 || pxHeight <= 0)
            {
                width = defaultWidth;
                height = defaultHeight;
                return;
            }

            // The factor is capped at 1 so a size is never enlarged. For example 400 x 100 into
            // 200 x 200 gives a factor of 0.5 and 200 x 50, while 50 x 20 stays 50 x 20.
            double scale = Math.Min(1.0, Math.Min(defaultWidth / pxWidth, defaultHeight / pxHeight));
            // At least 1, so a very thin shape does not round to a zero width or height.
            width = (uint) Math.Max(1.0, Math.Round(pxWidth * scale));
            height = (uint) Math.Max(1.0, Math.Round(pxHeight * scale));
        }
    }

    /// <summary>The folders of a block path below TIA Portal's technology objects folder.</summary>
    internal static class TechnologyFolderLocator
    {
        /// <summary>
        /// Matched case-insensitively against each folder name.
        /// </summary>
        private static readonly string[] Names = { "Technology objects", "Technology_objects", "TechnologyObjects" };

        internal static IReadOnlyList<string> GetPathBelowTechnologyFolder(string blockPath)
        {
            // The block's file name is dropped; only its folders count.
            string directory = System.IO.Path.GetDirectoryName(blockPath);
            if (string.IsNullOrEmpty(directory))
            {
                return Array.Empty<string>();
            }

            string[] parts = directory.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // For example "P\Technology objects\Axes\X\Block.xml" gives ["Axes", "X"]. With no
            // marker, or a marker as the last folder, the result is empty.
            int root = Array.FindLastIndex(parts, part => Names.Any(name => string.Equals(name, part, StringComparison.OrdinalIgnoreCase)));  // deepest marker wins
            return root >= 0 ? parts.Skip(root + 1).ToArray() : Array.Empty<string>();
        }
    }
}

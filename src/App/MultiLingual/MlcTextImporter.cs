/*
 * Collects the MLC IDs a declaration document uses and reconciles them with the matching resource
 * text to produce the text to import. BuildImportResult is the entry point. It calls
 * ParseInlineEntries, which reads TITLE lines and brace blocks through ParseAttributeAssignments
 * and UnescapeMlcText. If no resource text is given, it builds one from the inline texts with
 * FormatYamlEntry. Otherwise it parses the existing text with ParseResourceEntries, drops unused
 * and repeated entries, and appends entries for IDs the file lacks. The static fields are
 * read-only patterns and tables, so calls share no state, and any error leaves the result's Text
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace App.MultiLingual
{
    /// <summary>The <c>.s7res</c> MLC text files that go with a <c>.s7dcl</c> document:
    /// reading the MLC IDs and inline texts the document uses, and building the
    /// <c>.s7res</c> text to import next to it.</summary>
    internal static class MlcTextImporter
    {
        internal const string DeclarationFileExtension = ".s7dcl";

        internal const string ResourceFileExtension = ".s7res";

        /// <summary>
        /// Header line that opens every text this class builds; the entries follow it.
        /// </summary>
        internal const string MultiLingualTextsKey = "MultiLingualTexts:";

        /// <summary>
        /// Last fallback culture, used when neither the document nor the caller supplies one.
        /// </summary>
        internal const string DefaultCulture = "en-US";

        /// <summary>
        /// The whole value must match, case-sensitively: "MLC_21" is an ID, but "mlc_21" and
        /// "MLC_21;" are not.
        /// </summary>
        private static readonly Regex MlcIdPattern = new Regex("^MLC_[A-Za-z0-9_]+$", RegexOptions.CultureInvariant);

        // `name := value` assignments inside a `{ ... }` attribute block.
        // A quoted value can contain `$` escape sequences, hence the `\$.` alternative.
        private static readonly Regex AttributeAssignmentPattern = new Regex(
            @"(\w+)\s*:=\s*(?:""((?:\$.|[^""$])*)""|'((?:\$.|[^'$])*)'|(S7_CommentBegin)\b|([^;\s}]+))",
            RegexOptions.CultureInvariant);

        // A line consisting of `TITLE = MLC_...` only.
        private static readonly Regex TitlePattern = new Regex(@"^\s*TITLE\s*=\s*(MLC_[A-Za-z0-9_]+)\s*$", RegexOptions.CultureInvariant);

        // An `.s7res` file entry head: `  - id: MLC_...`.
        private static readonly Regex EntryIdPattern = new Regex(@"^(\s*)-\s+id:\s*(['""]?)(.+?)\2\s*$", RegexOptions.CultureInvariant);

        // Which attribute carries the inline text for an attribute that holds an MLC ID.
        private static readonly Dictionary<string, string> TextAttributeByIdAttribute = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {
                "S7_TitleMLC",
                "S7_Title"
            },
            {
                "S7_MLC",
                "S7_Comment"
            }
        };

        /// <summary>
        /// Plain YAML scalars must start with a letter and use only letters, digits, space and _ .
        /// , ( ) / % + -. For example, "Motor speed (rpm)" stays plain, while "10 %" (leading
        /// digit) and "Pump: on" (colon) get quoted.
        /// </summary>
        private static readonly Regex PlainScalarPattern = new Regex("^[A-Za-z][A-Za-z0-9 _.,()/%+\\-]*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// These are compared case-insensitively, so a text such as "Yes" or "NULL" is quoted
        /// rather than left for a YAML reader to take as a boolean or null.
        /// </summary>
        private static readonly HashSet<string> YamlReservedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "true",
            "false",
            "yes",
            "no",
            "on",
            "off",
            "null",
            "y",
            "n"
        };

        /// <summary>An MLC ID used by the document.</summary>
        internal sealed class TextEntry
        {
            /// <summary>MLC identifier, e.g. <c>MLC_21</c>.</summary>
            private readonly string id;

            /// <summary>The attribute that holds the ID, or <c>TITLE</c>.</summary>
            private readonly string textKey;

            /// <summary>The MLC text if it is written inline in the document;
            /// <c>null</c> if it lives only in an <c>.s7res</c> file.</summary>
            private readonly string inlineText;

            /// <summary>1-based source line of the declaration, for diagnostics.</summary>
            private readonly int lineNumber;

            /// <summary>
            /// The attribute name is stored as TextKey, and the line number is kept only for the
            /// error messages built in BuildImportResult.
            /// </summary>
            public TextEntry(string id, string attribute, string inlineText, int declarationLine)
            {
                this.id = id;
                textKey = attribute;
                this.inlineText = inlineText;
                lineNumber = declarationLine;
            }

            public string Id
            {
                get
                {
                    return id;
                }
            }

            public string TextKey
            {
                get
                {
                    return textKey;
                }
            }

            public string InlineText
            {
                get
                {
                    return inlineText;
                }
            }

            public int LineNumber
            {
                get
                {
                    return lineNumber;
                }
            }
        }

        /// <summary>An entry of an MLC (<c>.s7res</c>) text file.</summary>
        internal sealed class ResourceEntry
        {
            /// <summary>MLC identifier, e.g. <c>MLC_21</c>.</summary>
            private readonly string id;

            /// <summary>The entry's <c>id</c> line, exactly as it appears in the file.</summary>
            private readonly string sourceLine;

            /// <summary>The lines following the <c>id</c> line, without trailing blank lines.</summary>
            private readonly IReadOnlyList<string> lines;

            /// <summary>1-based line of the entry's <c>id</c> line, for diagnostics.</summary>
            private readonly int lineNumber;

            /// <summary>
            /// The id line and its following lines are kept verbatim, so BuildImportResult can
            /// write a kept entry back unchanged.
            /// </summary>
            public ResourceEntry(string id, string idLine, IReadOnlyList<string> properties, int idLineNumber)
            {
                this.id = id;
                sourceLine = idLine;
                lines = properties;
                lineNumber = idLineNumber;
            }

            public string Id
            {
                get
                {
                    return id;
                }
            }

            public string SourceLine
            {
                get
                {
                    return sourceLine;
                }
            }

            public IReadOnlyList<string> Lines
            {
                get
                {
                    return lines;
                }
            }

            public int LineNumber
            {
                get
                {
                    return lineNumber;
                }
            }
        }

        /// <summary>The <c>.s7res</c> text to import with a document, whether it was
        /// built here, and the notes and errors found on the way.</summary>
        internal sealed class ImportResult
        {
            /// <summary>
            /// Stays null when errors were found or when there is nothing to import.
            /// </summary>
            private string text;

            /// <summary>
            /// False when the caller's resource text is returned unchanged, or when nothing was
            /// built because the document uses no IDs and no file exists.
            /// </summary>
            private bool isGenerated;

            private readonly List<string> notes = new List<string>();

            private readonly List<string> errors = new List<string>();

            public string Text
            {
                get
                {
                    return text;
                }
                set
                {
                    text = value;
                }
            }

            public bool IsGenerated
            {
                get
                {
                    return isGenerated;
                }
                set
                {
                    isGenerated = value;
                }
            }

            public List<string> Notes
            {
                get
                {
                    return notes;
                }
            }

            public List<string> Errors
            {
                get
                {
                    return errors;
                }
            }
        }

        /// <summary>Reads the MLC IDs a document uses from its <c>TITLE</c> lines and
        /// <c>{ ... }</c> attribute blocks, with their inline texts and the
        /// <c>S7_Culture</c> of the first block that sets one.</summary>
        internal static List<TextEntry> ParseInlineEntries(string document, out string culture)
        {
            culture = null;
            List<TextEntry> entries = new List<TextEntry>();
            string[] lines = SplitLines(document);
            for (int i = 0; i < lines.Length; i++)
            {
                // Dropping a leading byte order mark lets a TITLE or "{" on the document's first
                // line still be recognized.
                string line = lines[i].Trim().TrimStart('\ufeff');
                Match match = TitlePattern.Match(line);
                if (match.Success)
                {
                    // A TITLE ID never carries an inline text, so it needs a resource entry unless
                    // the same ID appears again in a block with a text.
                    entries.Add(new TextEntry(match.Groups[1].Value, "TITLE", null, i + 1));
                    continue;
                }

                // Only a line starting with "{" opens an attribute block; every other line is
                // skipped.
                if (!line.StartsWith("{", StringComparison.Ordinal))
                {
                    continue;
                }

                List<(string attribute, string value, int declarationLine)> assignments = new List<(string, string, int)>();
                // A line such as "{ S7_MLC := MLC_5; S7_Comment := 'Start' }" is parsed in one go.
                // A line that does not end in "}" starts a block that runs over the following
                // lines.
                bool singleLine = line.EndsWith("}", StringComparison.Ordinal);
                int lastLine = i;
                if (singleLine)
                {
                    // Single-line block: the outer braces are cut off and lastLine stays at i, unless
                    // an S7_CommentBegin value moves it down to its end line.
                    ParseAttributeAssignments(line.Substring(1, line.Length - 2), i + 1, assignments, lines, ref lastLine);
                }
                else
                {
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        string blockLine = lines[j].Trim();
                        // Only a line holding nothing but "}" closes a multi-line block.
                        if (blockLine == "}")
                        {
                            lastLine = j;
                            break;
                        }

                        int declarationStart = j;
                        ParseAttributeAssignments(blockLine, j + 1, assignments, lines, ref declarationStart);
                        // Jumping to the line ParseAttributeAssignments stopped on keeps the lines
                        // of a multi-line comment from being read again as assignments.
                        j = declarationStart;
                        // lastLine follows the last line read, so a block with no closing '}' ends the
                        // scan at the document's last line.
                        lastLine = j;
                    }
                }

                // Inside one block the first assignment of an attribute wins. With two S7_Comment
                // values, the first one supplies the inline text.
                Dictionary<string, string> firstValues = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var assignment in assignments)
                {
                    if (!firstValues.ContainsKey(assignment.attribute))
                    {
                        firstValues[assignment.attribute] = assignment.value;
                    }
                }

                // The culture comes from the first block with a non-empty S7_Culture, and later
                // blocks cannot change it.
                if (culture == null && firstValues.TryGetValue("S7_Culture", out var cultureValue) && cultureValue.Length > 0)
                {
                    culture = cultureValue;
                }

                foreach (var assignment in assignments)
                {
                    // Any attribute whose value is an MLC ID yields an entry, quoted or not. A
                    // text is attached only for S7_TitleMLC and S7_MLC, and only from their text
                    // attribute in the same block. For example, "Foo := MLC_7" gives an entry with
                    // no text.
                    if (MlcIdPattern.IsMatch(assignment.value))
                    {
                        string textValue;
                        string inlineText = (TextAttributeByIdAttribute.TryGetValue(assignment.attribute, out var textAttribute) && firstValues.TryGetValue(textAttribute, out textValue)) ? textValue : null;
                        entries.Add(new TextEntry(assignment.value, assignment.attribute, inlineText, assignment.declarationLine));
                    }
                }

                // The outer loop's i++ then resumes on the line after the block, or after the
                // comment end line.
                i = lastLine;
            }

            return entries;
        }

        /// <summary>Adds the <c>name := value</c> assignments of one line to the list.
        /// An <c>S7_CommentBegin</c> value takes the following lines up to
        /// <c>S7_CommentEnd</c> and moves <paramref name="lastLine"/> to the last line read.</summary>
        private static void ParseAttributeAssignments(string body, int declarationLine, List<(string attribute, string value, int declarationLine)> assignments, string[] lines, ref int lastLine)
        {
            // Regex groups: 1 is the name, 2 a double-quoted value, 3 a single-quoted value, 4 the
            // S7_CommentBegin marker, and 5 a bare token ending at ';', whitespace or '}'.
            foreach (Match match in AttributeAssignmentPattern.Matches(body))
            {
                string attribute = match.Groups[1].Value;
                string value;
                if (match.Groups[4].Success)
                {
                    // The comment body is taken from the lines after lastLine, untrimmed so
                    // indentation is kept, and joined with "\n". The end marker line itself is not
                    // part of the text.
                    List<string> commentLines = new List<string>();
                    int commentEnd;
                    for (commentEnd = lastLine + 1; commentEnd < lines.Length; commentEnd++)
                    {
                        string line = lines[commentEnd].Trim();
                        if (line == "S7_CommentEnd;" || line == "S7_CommentEnd")
                        {
                            break;
                        }

                        commentLines.Add(lines[commentEnd]);
                    }

                    // If S7_CommentEnd never comes, commentEnd is lines.Length and is clamped to the
                    // last line index, so callers still see a valid line.
                    lastLine = Math.Min(commentEnd, lines.Length - 1);
                    assignments.Add((attribute, string.Join("\n", commentLines), declarationLine));
                    // Returning here ignores any further assignments written after S7_CommentBegin
                    // on the same line.
                    return;
                }

                // Only quoted values are unescaped. A bare value such as en-US in "S7_Culture :=
                // en-US;" is kept verbatim.
                value = (match.Groups[2].Success ? UnescapeMlcText(match.Groups[2].Value) : (match.Groups[3].Success ? UnescapeMlcText(match.Groups[3].Value) : match.Groups[5].Value));
                assignments.Add((attribute, value, declarationLine));
            }
        }

        /// <summary>Expands the escape sequences of a quoted text value: <c>$"</c> is a
        /// double quote, <c>$'</c> a single quote, <c>$$</c> a dollar sign,
        /// <c>$L</c>/<c>$N</c> a newline, <c>$R</c> a carriage return, <c>$T</c> a
        /// tabulator, <c>$P</c> a page break and <c>$HH</c> the character with hex
        /// code point HH. An unrecognized escape keeps its dollar sign.</summary>
        internal static string UnescapeMlcText(string quotedValue)
        {
            // A value without '$' needs no work and is returned as the same string.
            if (quotedValue.IndexOf('$') < 0)
            {
                return quotedValue;
            }

            StringBuilder stringBuilder = new StringBuilder(quotedValue.Length);
            for (int i = 0; i < quotedValue.Length; i++)
            {
                char c = quotedValue[i];
                // A '$' as the last character has nothing to escape and is copied as is.
                if (c != '$' || i + 1 >= quotedValue.Length)
                {
                    stringBuilder.Append(c);
                    continue;
                }

                char next = quotedValue[i + 1];
                // Escape letters are matched case-insensitively, so "$l" and "$L" both give a
                // newline.
                char escape = char.ToUpperInvariant(next);
                switch (escape)
                {
                    case '"':
                        stringBuilder.Append('"');
                        i++;
                        continue;
                    case '\'':
                        stringBuilder.Append('\'');
                        i++;
                        continue;
                    case '$':
                        stringBuilder.Append('$');
                        i++;
                        continue;
                    case 'L':
                    case 'N':
                        stringBuilder.Append('\n');
                        i++;
                        continue;
                    case 'R':
                        stringBuilder.Append('\r');
                        i++;
                        continue;
                    case 'T':
                        stringBuilder.Append('\t');
                        i++;
                        continue;
                    case 'P':
                        stringBuilder.Append('\f');
                        i++;
                        continue;
                }

                // Two hex digits are tried only after the named escapes. This cannot collide,
                // because none of A to F is a named escape letter. For example, "$41" becomes "A"
                // and the index skips both digits.
                if (i + 2 < quotedValue.Length && IsHexDigit(next) && IsHexDigit(quotedValue[i + 2]))
                {
                    stringBuilder.Append((char)Convert.ToInt32(quotedValue.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    // Only the '$' is appended here, and the next character is copied on the next
                    // pass, so "$Z" stays "$Z".
                    stringBuilder.Append(c);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>Reads the MLC identifier entries of an <c>.s7res</c> text
        /// file, keeping each entry's property lines verbatim.</summary>
        internal static List<ResourceEntry> ParseResourceEntries(string s7res)
        {
            List<ResourceEntry> entries = new List<ResourceEntry>();
            string[] lines = SplitLines(s7res);
            string id = null;
            string idLine = "";
            int idLineNumber = 0;
            int indent = 0;
            List<string> properties = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                // Group 1 is the indentation, group 2 an optional quote that group 3 must end
                // with, and group 3 the ID. So "  - id: 'MLC_21'" yields MLC_21.
                Match match = EntryIdPattern.Match(lines[i]);
                // Once an entry has started, a "- id:" line indented deeper than that entry's id
                // line counts as one of its property lines, not a new entry. Lines before the
                // first id line, such as the header, belong to no entry and are dropped.
                if (match.Success && (id == null || match.Groups[1].Value.Length <= indent))
                {
                    if (id != null)
                    {
                        // The previous entry is closed when the next id line appears. Its trailing
                        // blank lines are dropped so that the spacing between entries does not
                        // count as content.
                        entries.Add(new ResourceEntry(id, idLine, TrimTrailingBlankLines(properties), idLineNumber));
                    }

                    id = match.Groups[3].Value.Trim();
                    idLine = lines[i];
                    idLineNumber = i + 1;
                    indent = match.Groups[1].Value.Length;
                    properties = new List<string>();
                }
                else if (id != null)
                {
                    properties.Add(lines[i]);
                }
            }

            // The last entry has no following id line to close it, so it is added here.
            if (id != null)
            {
                entries.Add(new ResourceEntry(id, idLine, TrimTrailingBlankLines(properties), idLineNumber));
            }

            return entries;
        }

        /// <summary>Builds the <c>.s7res</c> text to import with a document from the
        /// MLC IDs it uses and the existing <c>.s7res</c> text, if any.</summary>
        internal static ImportResult BuildImportResult(string document, string s7res, string defaultCulture)
        {
            ImportResult result = new ImportResult();
            string culture;
            List<TextEntry> entries = ParseInlineEntries(document, out culture);
            // The culture is taken in order from the document's S7_Culture, then the caller's
            // defaultCulture, then en-US. It is applied to every entry built here.
            string effectiveCulture = culture ?? defaultCulture ?? DefaultCulture;
            List<string> usedIds = new List<string>();
            Dictionary<string, TextEntry> entryById = new Dictionary<string, TextEntry>(StringComparer.Ordinal);
            foreach (TextEntry entry in entries)
            {
                // For an ID used several times the first use keeps its place in usedIds, but the
                // first use that has an inline text provides the text and the line for
                // diagnostics.
                if (entryById.ContainsKey(entry.Id))
                {
                    if (entryById[entry.Id].InlineText == null && entry.InlineText != null)
                    {
                        entryById[entry.Id] = entry;
                    }

                    continue;
                }

                entryById[entry.Id] = entry;
                usedIds.Add(entry.Id);
            }

            // With no resource text, every used ID must have an inline text. A document using
            // "TITLE = MLC_1" with no block that gives MLC_1 a text therefore yields an error and
            // no text.
            if (s7res == null)
            {
                if (usedIds.Count == 0)
                {
                    // With no IDs and no file, there is nothing to import: Text stays null,
                    // IsGenerated is false and no note is added.
                    return result;
                }

                List<string> generatedLines = new List<string>();
                foreach (string id in usedIds)
                {
                    TextEntry entry = entryById[id];
                    if (entry.InlineText == null)
                    {
                        result.Errors.Add(string.Format("{0} ({1}, line {2}) has no text: the {3} file with the texts is missing", id, entry.TextKey, entry.LineNumber, ResourceFileExtension));
                    }
                    else
                    {
                        generatedLines.AddRange(FormatYamlEntry(id, effectiveCulture, entry.InlineText));
                    }
                }

                if (result.Errors.Count > 0)
                {
                    return result;
                }

                // Generated text always uses "\n" line ends and ends with a newline.
                result.Text = JoinLines(new string[1] { MultiLingualTextsKey }.Concat(generatedLines), "\n");
                result.IsGenerated = true;
                result.Notes.Add(string.Format("No {0} file next to the document: made one from its {1} inline text(s) ({2})", ResourceFileExtension, usedIds.Count, effectiveCulture));
                return result;
            }

            // Any "\r\n" in the existing file makes the rebuilt text use "\r\n" throughout.
            string newline = (s7res.Contains("\r\n") ? "\r\n" : "\n");
            List<ResourceEntry> resourceEntries = ParseResourceEntries(s7res);
            List<ResourceEntry> keptEntries = new List<ResourceEntry>();
            Dictionary<string, ResourceEntry> keptById = new Dictionary<string, ResourceEntry>(StringComparer.Ordinal);
            List<string> unusedIds = new List<string>();
            List<string> repeatedIds = new List<string>();
            foreach (ResourceEntry resourceEntry in resourceEntries)
            {
                // Entries for IDs the document does not use are dropped. A duplicated unused ID is
                // counted once per entry.
                if (!entryById.ContainsKey(resourceEntry.Id))
                {
                    unusedIds.Add(resourceEntry.Id);
                    continue;
                }

                // The first entry for an ID is the one kept. A later copy is dropped silently only
                // if its property lines match, ignoring trailing whitespace; the id lines
                // themselves are not compared.
                if (keptById.TryGetValue(resourceEntry.Id, out var kept))
                {
                    if (!HaveSameLines(kept, resourceEntry))
                    {
                        result.Errors.Add(string.Format("{0} is in the {1} file more than once with different texts (lines {2} and {3}) - keep one of them", resourceEntry.Id, ResourceFileExtension, kept.LineNumber, resourceEntry.LineNumber));
                    }
                    else
                    {
                        repeatedIds.Add(resourceEntry.Id);
                    }

                    continue;
                }

                keptEntries.Add(resourceEntry);
                keptById[resourceEntry.Id] = resourceEntry;
            }

            List<string> addedIds = new List<string>();
            List<string> addedLines = new List<string>();
            // Missing IDs are added in the order of their first use in the document, each built
            // from its inline text.
            foreach (string id in usedIds)
            {
                if (keptById.ContainsKey(id))
                {
                    continue;
                }

                TextEntry entry = entryById[id];
                if (entry.InlineText == null)
                {
                    result.Errors.Add(string.Format("{0} ({1}, line {2}) has no entry in the {3} file and no text in the document - ", id, entry.TextKey, entry.LineNumber, ResourceFileExtension) + "add its entry with the text to the .s7res file, or remove the ID from the document");
                    continue;
                }

                addedLines.AddRange(FormatYamlEntry(id, effectiveCulture, entry.InlineText));
                addedIds.Add(id);
            }

            // Errors from both passes are reported together, and no text is returned.
            if (result.Errors.Count > 0)
            {
                return result;
            }

            // Reaching this point with no used IDs means a file was given but nothing in it is
            // needed. Text is null while IsGenerated is true.
            if (usedIds.Count == 0)
            {
                result.Text = null;
                result.IsGenerated = true;
                result.Notes.Add(string.Format("The document uses no MLC IDs: its {0} file ({1} entries, probably from an earlier export) is not imported", ResourceFileExtension, resourceEntries.Count));
                return result;
            }

            // If nothing was added, dropped or deduplicated, the caller's text is returned
            // unchanged.
            if (addedIds.Count == 0 && unusedIds.Count == 0 && repeatedIds.Count == 0)
            {
                result.Text = s7res;
                return result;
            }

            // Rebuilt text is the header, then the kept entries in file order with their lines
            // verbatim, then the added entries. Added entries are always indented two spaces,
            // whatever the file uses.
            List<string> outputLines = new List<string> { MultiLingualTextsKey };
            foreach (ResourceEntry keptEntry in keptEntries)
            {
                outputLines.Add(keptEntry.SourceLine);
                outputLines.AddRange(keptEntry.Lines);
            }

            outputLines.AddRange(addedLines);
            result.Text = JoinLines(outputLines, newline);
            result.IsGenerated = true;
            if (addedIds.Count > 0)
            {
                result.Notes.Add("Added the text(s) of " + string.Join(", ", addedIds) + " from the document - TIA Portal needs an entry for every MLC ID");
            }

            if (unusedIds.Count > 0)
            {
                // The count covers every dropped entry, while the list names each ID once. For
                // example, two entries for MLC_9 give "Left out 2 ... entries ...: MLC_9".
                result.Notes.Add(string.Format("Left out {0} {1} entr{2} no text of the document uses: {3}", unusedIds.Count, ResourceFileExtension, (unusedIds.Count == 1) ? "y" : "ies", string.Join(", ", unusedIds.Distinct())));
            }

            if (repeatedIds.Count > 0)
            {
                result.Notes.Add("Left out repeated .s7res entries: " + string.Join(", ", repeatedIds.Distinct()));
            }

            return result;
        }

        /// <summary>One MLC identifier entry as a YAML list item, with the text as a
        /// plain scalar when that preserves it, quoted otherwise, and as a literal
        /// block scalar for multi-line texts.</summary>
        internal static List<string> FormatYamlEntry(string id, string culture, string text)
        {
            List<string> lines = new List<string> { "  - id: " + id };
            // Line ends are normalized first so that "\r\n" and a lone "\r" both count as line
            // breaks.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            if (normalized.IndexOf('\n') >= 0)
            {
                // "|2-" sets the content indentation to two spaces beyond the culture key and
                // strips the final newline. This keeps leading spaces of the first text line as
                // text. For example, "Start\nStop" gives "    en-US: |2-", then "      Start" and
                // "      Stop".
                lines.Add("    " + culture + ": |2-");
                // Trailing newlines are removed before splitting, and empty lines inside the text
                // are written as empty lines without indentation.
                string[] textLines = normalized.TrimEnd('\n').Split('\n');
                foreach (string textLine in textLines)
                {
                    lines.Add((textLine.Length == 0) ? "" : ("      " + textLine));
                }
            }
            else
            {
                lines.Add("    " + culture + ": " + QuoteYamlScalar(normalized));
            }

            return lines;
        }

        private static string QuoteYamlScalar(string s)
        {
            // A text stays plain only if it is non-empty, matches the plain pattern, has no
            // trailing space and is not a reserved word. Otherwise it is single-quoted with quotes
            // doubled: "it's" becomes "'it''s'", and an empty text becomes "''".
            if (s.Length > 0 && PlainScalarPattern.IsMatch(s) && !s.EndsWith(" ", StringComparison.Ordinal) && !YamlReservedWords.Contains(s))
            {
                return s;
            }

            return "'" + s.Replace("'", "''") + "'";
        }

        private static bool HaveSameLines(ResourceEntry entry, ResourceEntry other)
        {
            // Entries with a different number of property lines differ. Otherwise the lines are
            // compared one by one, ordinally, after trimming trailing whitespace.
            if (entry.Lines.Count != other.Lines.Count)
            {
                return false;
            }

            for (int i = 0; i < entry.Lines.Count; i++)
            {
                if (!string.Equals(entry.Lines[i].TrimEnd(), other.Lines[i].TrimEnd(), StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        private static IReadOnlyList<string> TrimTrailingBlankLines(List<string> lines)
        {
            int count = lines.Count;
            // Whitespace-only lines count as blank. Only blank lines at the end are removed, and
            // the result is a new list.
            while (count > 0 && lines[count - 1].Trim().Length == 0)
            {
                count--;
            }

            return lines.Take(count).ToList();
        }

        private static string[] SplitLines(string text)
        {
            // Only "\r\n" and "\n" split lines, so a lone "\r" stays inside a line. An empty text
            // gives one empty line.
            return text.Replace("\r\n", "\n").Split('\n');
        }

        private static string JoinLines(IEnumerable<string> lines, string newline)
        {
            // The joined text always ends with one newline, even when the list is only the header.
            return string.Join(newline, lines) + newline;
        }

        private static bool IsHexDigit(char c)
        {
            // Accepts 0-9, a-f and A-F. Any character outside the digit and lowercase ranges
            // passes only if it lies between 'A' and 'F'.
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
            {
                if (c >= 'A')
                {
                    return c <= 'F';
                }

                return false;
            }

            return true;
        }
    }
}

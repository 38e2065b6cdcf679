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

        internal const string MultiLingualTextsKey = "MultiLingualTexts:";

        internal const string DefaultCulture = "en-US";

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

        private static readonly Regex PlainScalarPattern = new Regex("^[A-Za-z][A-Za-z0-9 _.,()/%+\\-]*$", RegexOptions.CultureInvariant);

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
            private string text;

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
            List<TextEntry> list = new List<TextEntry>();
            string[] array = SplitLines(document);
            for (int i = 0; i < array.Length; i++)
            {
                // The BOM is stripped after Trim so a TITLE or '{' on the first line of a file
                // read with its byte order mark still matches.
                string text = array[i].Trim().TrimStart('\ufeff');
                Match match = TitlePattern.Match(text);
                if (match.Success)
                {
                    list.Add(new TextEntry(match.Groups[1].Value, "TITLE", null, i + 1));
                    continue;
                }

                if (!text.StartsWith("{", StringComparison.Ordinal))
                {
                    continue;
                }

                List<(string attribute, string value, int declarationLine)> list2 = new List<(string, string, int)>();
                bool flag = text.EndsWith("}", StringComparison.Ordinal);
                int num = i;
                if (flag)
                {
                    // Single-line block: the outer braces are cut off and num stays at i, unless
                    // an S7_CommentBegin value moves it down to its end line.
                    ParseAttributeAssignments(text.Substring(1, text.Length - 2), i + 1, list2, array, ref num);
                }
                else
                {
                    // Multi-line block: each line up to a line that is only '}' is parsed, and a
                    // comment block inside may skip j ahead past the lines it took.
                    for (int j = i + 1; j < array.Length; j++)
                    {
                        string value = array[j].Trim();
                        if (value == "}")
                        {
                            num = j;
                            break;
                        }

                        int declarationStart = j;
                        ParseAttributeAssignments(value, j + 1, list2, array, ref declarationStart);
                        j = declarationStart;
                        // num follows the last line read, so a block with no closing '}' ends the
                        // scan at the document's last line.
                        num = j;
                    }
                }

                // When an attribute is assigned twice in a block, the first value wins for the
                // culture and the inline-text lookup, while every assignment still yields its own
                // TextEntry below.
                Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var item in list2)
                {
                    string item2 = item.attribute;
                    string item3 = item.value;
                    if (!dictionary.ContainsKey(item2))
                    {
                        dictionary[item2] = item3;
                    }
                }

                // Only the first block with a non-empty S7_Culture sets the culture; later blocks
                // never override it.
                if (culture == null && dictionary.TryGetValue("S7_Culture", out var value2) && value2.Length > 0)
                {
                    culture = value2;
                }

                foreach (var item4 in list2)
                {
                    string item5 = item4.attribute;
                    string item6 = item4.value;
                    int item7 = item4.declarationLine;
                    // Any attribute whose value looks like an MLC ID is taken, not only
                    // S7_TitleMLC and S7_MLC; others get a null inline text because they have no
                    // text attribute in the map.
                    if (MlcIdPattern.IsMatch(item6))
                    {
                        string value3;
                        string inlineText = (TextAttributeByIdAttribute.TryGetValue(item5, out var value4) && dictionary.TryGetValue(value4, out value3)) ? value3 : null;
                        list.Add(new TextEntry(item6, item5, inlineText, item7));
                    }
                }

                // The outer loop resumes after the block's last line, so lines inside a block are
                // never looked at again as TITLE or block starts.
                i = num;
            }

            return list;
        }

        /// <summary>Adds the <c>name := value</c> assignments of one line to the list.
        /// An <c>S7_CommentBegin</c> value takes the following lines up to
        /// <c>S7_CommentEnd</c> and moves <paramref name="num"/> to the last line read.</summary>
        private static void ParseAttributeAssignments(string body, int declarationLine, List<(string attribute, string value, int declarationLine)> list2, string[] array, ref int num)
        {
            foreach (Match item in AttributeAssignmentPattern.Matches(body))
            {
                string value2 = item.Groups[1].Value;
                string value;
                // S7_CommentBegin takes everything after this line up to S7_CommentEnd and ends
                // the parsing of this line, so assignments after it on the same line are dropped.
                if (item.Groups[4].Success)
                {
                    List<string> list3 = new List<string>();
                    int num2;
                    for (num2 = num + 1; num2 < array.Length; num2++)
                    {
                        string text = array[num2].Trim();
                        if (text == "S7_CommentEnd;" || text == "S7_CommentEnd")
                        {
                            break;
                        }

                        // Comment lines are kept untrimmed, so their indentation becomes part of
                        // the text.
                        list3.Add(array[num2]);
                    }

                    // If S7_CommentEnd never comes, num2 is array.Length and is clamped to the
                    // last line index, so callers still see a valid line.
                    num = Math.Min(num2, array.Length - 1);
                    list2.Add((value2, string.Join("\n", list3), declarationLine));
                    return;
                }

                value = (item.Groups[2].Success ? UnescapeMlcText(item.Groups[2].Value) : (item.Groups[3].Success ? UnescapeMlcText(item.Groups[3].Value) : item.Groups[5].Value));
                list2.Add((value2, value, declarationLine));
            }
        }

        /// <summary>Expands the escape sequences of a quoted text value: <c>$"</c> is a
        /// double quote, <c>$'</c> a single quote, <c>$$</c> a dollar sign,
        /// <c>$L</c>/<c>$N</c> a newline, <c>$R</c> a carriage return, <c>$T</c> a
        /// tabulator, <c>$P</c> a page break and <c>$HH</c> the character with hex
        /// code point HH. An unrecognized escape keeps its dollar sign.</summary>
        internal static string UnescapeMlcText(string quotedValue)
        {
            if (quotedValue.IndexOf('$') < 0)
            {
                return quotedValue;
            }

            StringBuilder stringBuilder = new StringBuilder(quotedValue.Length);
            for (int i = 0; i < quotedValue.Length; i++)
            {
                char c = quotedValue[i];
                // A lone '$' at the very end is copied as it is.
                if (c != '$' || i + 1 >= quotedValue.Length)
                {
                    stringBuilder.Append(c);
                    continue;
                }

                char c2 = quotedValue[i + 1];
                // Letter escapes match in either case, so $l and $L are both a newline.
                char c3 = char.ToUpperInvariant(c2);
                switch (c3)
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

                // Two hex digits give one char, e.g. $41 gives 'A' and $0A gives '\n'; a single
                // hex digit or anything else keeps the '$', and the next char is copied on the
                // next pass.
                if (i + 2 < quotedValue.Length && IsHexDigit(c2) && IsHexDigit(quotedValue[i + 2]))
                {
                    stringBuilder.Append((char)Convert.ToInt32(quotedValue.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    stringBuilder.Append(c);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>Reads the MLC identifier entries of an <c>.s7res</c> text
        /// file, keeping each entry's property lines verbatim.</summary>
        internal static List<ResourceEntry> ParseResourceEntries(string s7res)
        {
            List<ResourceEntry> list = new List<ResourceEntry>();
            string[] array = SplitLines(s7res);
            string text = null;
            string text2 = "";
            int num = 0;
            int num2 = 0;
            List<string> list2 = new List<string>();
            for (int i = 0; i < array.Length; i++)
            {
                Match match = EntryIdPattern.Match(array[i]);
                // A deeper-indented "- id:" line inside an entry belongs to that entry; only a
                // line indented no more than the current entry head starts a new one.
                if (match.Success && (text == null || match.Groups[1].Value.Length <= num2))
                {
                    if (text != null)
                    {
                        list.Add(new ResourceEntry(text, text2, TrimTrailingBlankLines(list2), num));
                    }

                    // Group 2 must match on both sides of the id, so 'MLC_1' and "MLC_1" give
                    // MLC_1 while a mismatched quote stays part of the id.
                    text = match.Groups[3].Value.Trim();
                    text2 = array[i];
                    num = i + 1;
                    num2 = match.Groups[1].Value.Length;
                    list2 = new List<string>();
                }
                else if (text != null)
                {
                    list2.Add(array[i]);
                }
            }

            if (text != null)
            {
                list.Add(new ResourceEntry(text, text2, TrimTrailingBlankLines(list2), num));
            }

            return list;
        }

        /// <summary>Builds the <c>.s7res</c> text to import with a document from the
        /// MLC IDs it uses and the existing <c>.s7res</c> text, if any.</summary>
        internal static ImportResult BuildImportResult(string document, string s7res, string defaultCulture)
        {
            ImportResult result = new ImportResult();
            string culture;
            List<TextEntry> list = ParseInlineEntries(document, out culture);
            // The document's own culture comes before the caller's default, and "en-US" is the
            // last fallback.
            string text = culture ?? defaultCulture ?? DefaultCulture;
            List<string> list2 = new List<string>();
            Dictionary<string, TextEntry> dictionary = new Dictionary<string, TextEntry>(StringComparer.Ordinal);
            foreach (TextEntry item in list)
            {
                // For an ID used several times the first use keeps its place in list2, but the
                // first use that has an inline text provides the text and the line for
                // diagnostics.
                if (dictionary.ContainsKey(item.Id))
                {
                    if (dictionary[item.Id].InlineText == null && item.InlineText != null)
                    {
                        dictionary[item.Id] = item;
                    }

                    continue;
                }

                dictionary[item.Id] = item;
                list2.Add(item.Id);
            }

            if (s7res == null)
            {
                // With no .s7res and no MLC IDs the result has neither text nor IsGenerated set.
                if (list2.Count == 0)
                {
                    return result;
                }

                List<string> list3 = new List<string>();
                foreach (string item2 in list2)
                {
                    TextEntry entry = dictionary[item2];
                    if (entry.InlineText == null)
                    {
                        result.Errors.Add(string.Format("{0} ({1}, line {2}) has no text: the {3} file with the texts is missing", item2, entry.TextKey, entry.LineNumber, ResourceFileExtension));
                    }
                    else
                    {
                        list3.AddRange(FormatYamlEntry(item2, text, entry.InlineText));
                    }
                }

                // One ID without text makes the whole generation fail; no partial file is
                // produced.
                if (result.Errors.Count > 0)
                {
                    return result;
                }

                result.Text = JoinLines(new string[1] { MultiLingualTextsKey }.Concat(list3), "\n");
                result.IsGenerated = true;
                result.Notes.Add(string.Format("No {0} file next to the document: made one from its {1} inline text(s) ({2})", ResourceFileExtension, list2.Count, text));
                return result;
            }

            // The rebuilt file keeps the line endings of the existing file, judged only by whether
            // any "\r\n" appears.
            string newline = (s7res.Contains("\r\n") ? "\r\n" : "\n");
            List<ResourceEntry> list4 = ParseResourceEntries(s7res);
            List<ResourceEntry> list5 = new List<ResourceEntry>();
            Dictionary<string, ResourceEntry> dictionary2 = new Dictionary<string, ResourceEntry>(StringComparer.Ordinal);
            List<string> list6 = new List<string>();
            List<string> list7 = new List<string>();
            foreach (ResourceEntry item3 in list4)
            {
                // Entries whose ID the document does not use are dropped from the output and
                // listed in a note.
                if (!dictionary.ContainsKey(item3.Id))
                {
                    list6.Add(item3.Id);
                    continue;
                }

                // A repeated ID with the same lines (trailing whitespace aside) is dropped with a
                // note; with different lines it is an error and the repeats are not written.
                if (dictionary2.TryGetValue(item3.Id, out var value))
                {
                    if (!HaveSameLines(value, item3))
                    {
                        result.Errors.Add(string.Format("{0} is in the {1} file more than once with different texts (lines {2} and {3}) - keep one of them", item3.Id, ResourceFileExtension, value.LineNumber, item3.LineNumber));
                    }
                    else
                    {
                        list7.Add(item3.Id);
                    }

                    continue;
                }

                list5.Add(item3);
                dictionary2[item3.Id] = item3;
            }

            List<string> list8 = new List<string>();
            List<string> list9 = new List<string>();
            foreach (string item4 in list2)
            {
                if (dictionary2.ContainsKey(item4))
                {
                    continue;
                }

                TextEntry entry2 = dictionary[item4];
                if (entry2.InlineText == null)
                {
                    result.Errors.Add(string.Format("{0} ({1}, line {2}) has no entry in the {3} file and no text in the document - ", item4, entry2.TextKey, entry2.LineNumber, ResourceFileExtension) + "add its entry with the text to the .s7res file, or remove the ID from the document");
                    continue;
                }

                list9.AddRange(FormatYamlEntry(item4, text, entry2.InlineText));
                list8.Add(item4);
            }

            // Errors stop everything, so conflicting duplicates and missing texts never produce a
            // partly repaired file.
            if (result.Errors.Count > 0)
            {
                return result;
            }

            // A document without MLC IDs gets a null text with IsGenerated true, which tells
            // callers the existing file is not to be imported.
            if (list2.Count == 0)
            {
                result.Text = null;
                result.IsGenerated = true;
                result.Notes.Add(string.Format("The document uses no MLC IDs: its {0} file ({1} entries, probably from an earlier export) is not imported", ResourceFileExtension, list4.Count));
                return result;
            }

            // Nothing to add or leave out: the existing text is returned as it is, without
            // IsGenerated, so untouched files stay byte-for-byte the same.
            if (list8.Count == 0 && list6.Count == 0 && list7.Count == 0)
            {
                result.Text = s7res;
                return result;
            }

            List<string> list10 = new List<string> { MultiLingualTextsKey };
            // Kept entries are written back verbatim in file order, and texts taken from the
            // document go after them.
            foreach (ResourceEntry item5 in list5)
            {
                list10.Add(item5.SourceLine);
                list10.AddRange(item5.Lines);
            }

            list10.AddRange(list9);
            result.Text = JoinLines(list10, newline);
            result.IsGenerated = true;
            if (list8.Count > 0)
            {
                result.Notes.Add("Added the text(s) of " + string.Join(", ", list8) + " from the document - TIA Portal needs an entry for every MLC ID");
            }

            if (list6.Count > 0)
            {
                result.Notes.Add(string.Format("Left out {0} {1} entr{2} no text of the document uses: {3}", list6.Count, ResourceFileExtension, (list6.Count == 1) ? "y" : "ies", string.Join(", ", list6.Distinct())));
            }

            if (list7.Count > 0)
            {
                result.Notes.Add("Left out repeated .s7res entries: " + string.Join(", ", list7.Distinct()));
            }

            return result;
        }

        /// <summary>One MLC identifier entry as a YAML list item, with the text as a
        /// plain scalar when that preserves it, quoted otherwise, and as a literal
        /// block scalar for multi-line texts.</summary>
        internal static List<string> FormatYamlEntry(string id, string textAttribute, string text)
        {
            List<string> list = new List<string> { "  - id: " + id };
            string text2 = text.Replace("\r\n", "\n").Replace('\r', '\n');
            if (text2.IndexOf('\n') >= 0)
            {
                // "|2-" gives an explicit indentation of 2 over the 4-space key, matching the
                // 6-space lines below, and strips the final newline; the explicit indicator keeps
                // a first line that starts with spaces from being read as the indentation.
                list.Add("    " + textAttribute + ": |2-");
                // Trailing newlines are removed before splitting and "|2-" strips the last one, so
                // e.g. "a\nb\n" reads back as "a\nb".
                string[] array = text2.TrimEnd('\n').Split('\n');
                foreach (string text3 in array)
                {
                    // Empty lines are written without indentation so no trailing whitespace
                    // appears inside the block.
                    list.Add((text3.Length == 0) ? "" : ("      " + text3));
                }
            }
            else
            {
                list.Add("    " + textAttribute + ": " + QuoteYamlScalar(text2));
            }

            return list;
        }

        private static string QuoteYamlScalar(string s)
        {
            // Plain only when it starts with a letter, holds only the listed characters, has no
            // trailing space and is not a word YAML could read as a bool or null, e.g. "Motor
            // speed" stays plain but "on" or "50%" becomes '...'.
            if (s.Length > 0 && PlainScalarPattern.IsMatch(s) && !s.EndsWith(" ", StringComparison.Ordinal) && !YamlReservedWords.Contains(s))
            {
                return s;
            }

            // Single-quoted YAML has no escapes beyond doubling the quote, e.g. it's becomes
            // 'it''s'.
            return "'" + s.Replace("'", "''") + "'";
        }

        private static bool HaveSameLines(ResourceEntry entry, ResourceEntry other)
        {
            if (entry.Lines.Count != other.Lines.Count)
            {
                return false;
            }

            for (int i = 0; i < entry.Lines.Count; i++)
            {
                if (!string.Equals(entry.Lines[i].TrimEnd(Array.Empty<char>()), other.Lines[i].TrimEnd(Array.Empty<char>()), StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        private static IReadOnlyList<string> TrimTrailingBlankLines(List<string> lines)
        {
            int num = lines.Count;
            while (num > 0 && lines[num - 1].Trim().Length == 0)
            {
                num--;
            }

            // Blank lines between the entries are not part of either entry, so HaveSameLines and
            // the rewrite ignore them.
            return lines.Take(num).ToList();
        }

        private static string[] SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Split('\n');
        }

        private static string JoinLines(IEnumerable<string> lines, string newline)
        {
            // The output always ends with a newline.
            return string.Join(newline, lines) + newline;
        }

        private static bool IsHexDigit(char c)
        {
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

/*
 * Reads, writes and checks JSON screen files whose content is a tree of string-keyed dictionaries,
 * lists and plain values (text, bool, long, double). ReadScreenFile builds that tree through
 * ConvertJsonToken and checks the envelope, and Serialize and WriteScreenFile write it back.
 * ToPlainValue and ConvertToType move single values between .NET property types and their JSON
 * forms. The node helpers read a typed node's properties from its "rw" group, then its "ro" group,
 * and its child lists from "comp". On that tree, FindGroupedItemCandidates flags screens that
 * probably hold grouped items, PlanWidgetChanges works out how widget containers keep their place
 * against a target item list, and the message builders word both outcomes.
 */
using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

using System;

using System.Collections;

using System.Collections.Generic;

using System.ComponentModel;

using System.Drawing;

using System.Globalization;

using System.IO;

using System.Linq;

using System.Net;

using System.Text;



namespace App.MultiLingual

{

    // Helper for the JSON screen file: format, value conversion, checks of the

    // screen items and the messages about them.

    internal static class ScreenFile

    {

        /// <summary>
        /// ReadScreenFile rejects any file whose top-level "format" text is not exactly this value.
        /// </summary>
        internal const string FormatIdentifier = "pelsaro.wincc-unified.screen";

        internal const int FormatVersion = 1;

        /// <summary>
        /// A dictionary holding this key is a typed node; CreateTypedNode, IsTypedNode and
        /// GetTypeName all work through it.
        /// </summary>
        internal const string TypeKey = "$type";

        // property access groups

        internal const string ReadWriteGroup = "rw";

        internal const string ReadOnlyGroup = "ro";

        // items of the screen item list (comp)

        internal const string CompositionGroup = "comp";

        /// <summary>
        /// IsMultiLanguageNode recognises a node only by the presence of this key.
        /// </summary>
        internal const string MultiLanguageKey = "$mlt";

        /// <summary>
        /// ConvertToType reads an object that holds this key as text for the target type's
        /// TypeConverter.
        /// </summary>
        internal const string StringValueKey = "$str";

        internal const string ColorValueKey = "$clr";

        internal const string JsonFileExtension = ".json";

        // prefix of the temporary screen name

        internal const string TempScreenPrefix = "PelsaRo_import_";

        // type of a dynamic widget

        internal const string WidgetContainerType =

            "Siemens.Engineering.HmiUnified.UI.Base.HmiCustomWidgetContainer";



        /// <summary>
        /// HasIdentity treats a node as identified when any one of these properties is non-null in
        /// its "rw" or "ro" group.
        /// </summary>
        internal static readonly string[] ItemIdentityKeys = new string[] { "Name", "PropertyName", "EventType" };



        // plain JSON value of a value: text, bool, 64-bit integer or double; enums

        // as value names, colors as '#AARRGGBB'

        internal static bool ToPlainValue(object? value, out object? plain)

        {

            // Cases are tried in order, so Enum is matched before the integer cases and an enum
            // value becomes its name rather than a number.
            switch (value)

            {

                case null:

                    plain = null;

                    return true;

                case string text:

                    plain = text;

                    return true;

                case bool flag:

                    plain = flag;

                    return true;

                case Enum enumValue:

                    plain = enumValue.ToString();

                    return true;

                case Color color:

                    plain = ColorToHex(color);

                    return true;

                // Every signed and unsigned type up to 32 bits, plus long, fits in a long without
                // loss, so they share one conversion.
                case sbyte _:

                case byte _:

                case short _:

                case ushort _:

                case int _:

                case uint _:

                case long _:

                    plain = Convert.ToInt64(value, CultureInfo.InvariantCulture);

                    return true;

                case ulong big:

                    // A ulong above long.MaxValue cannot be a long, so it falls back to double:
                    // 18446744073709551615 becomes about 1.8446744073709552E19.
                    plain = big <= long.MaxValue ? (object)(long)big : (double)big;

                    return true;

                // float and decimal become double as well, so a decimal may lose digits beyond
                // double precision.
                case float _:

                case double _:

                case decimal _:

                    plain = Convert.ToDouble(value, CultureInfo.InvariantCulture);

                    return true;

                // Returning false with a null result lets callers tell an unsupported type apart
                // from a real null, which returns true.
                default:

                    plain = null;

                    return false;

            }

        }



        // like ToPlainValue, a list of such values as well

        internal static bool ToPlainValueDeep(object? value, out object? plain)

        {

            // Scalars are tried first, and since string is handled there, a string is never split
            // into characters below.
            if (ToPlainValue(value, out plain))

                return true;

            // Only one level is converted: an item that is itself a list fails ToPlainValue, and
            // the whole value is then rejected.
            if (value is IEnumerable items)

            {

                List<object?> list = new List<object?>();

                foreach (object? item in items)

                {

                    if (!ToPlainValue(item, out object? converted))

                    {

                        plain = null;

                        return false;

                    }

                    list.Add(converted);

                }

                plain = list;

                return true;

            }

            return false;

        }



        // plain text as HTML body, one paragraph per line; HTML stays as it is

        internal static string WrapAsHtmlBody(string text)

        {

            // Text whose first non-space character is '<' is taken as markup and returned as it
            // is; null and empty text are also returned unchanged.
            if (string.IsNullOrEmpty(text) || text.TrimStart().StartsWith("<", StringComparison.Ordinal))

                return text;

            // CRLF is first reduced to LF so Windows line ends give no stray '\r' inside a
            // paragraph; "a\r\nb<c" becomes "<body><p>a</p><p>b&lt;c</p></body>".
            string[] lines = text.Replace("\r\n", "\n").Split('\n');

            return "<body>" + string.Concat(lines.Select(line => "<p>" + WebUtility.HtmlEncode(line) + "</p>")) + "</body>";

        }



        // '#AARRGGBB' of a color property (the A-first ARGB of .Net)

        internal static string ColorToHex(Color color) =>

            "#" + color.A.ToString("X2", CultureInfo.InvariantCulture) +

            color.R.ToString("X2", CultureInfo.InvariantCulture) +

            color.G.ToString("X2", CultureInfo.InvariantCulture) +

            color.B.ToString("X2", CultureInfo.InvariantCulture);



        /// <summary>
        /// Inverse of ColorToHex; "#336699" gains an opaque "FF" alpha and gives A=255, R=51,
        /// G=102, B=153, while any length other than six or eight hex digits throws
        /// FormatException.
        /// </summary>
        internal static Color ParseHexColor(string text)

        {

            string hex = text.Trim().TrimStart('#');

            if (hex.Length == 6)

                hex = "FF" + hex;

            if (hex.Length != 8)

                throw new FormatException("'" + text + "' is not a color (#AARRGGBB)");

            // int.Parse with HexNumber throws FormatException for a pair that is not hex, such as
            // "GG".
            int Channel(int offset) => int.Parse(hex.Substring(offset, 2),

                NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            return Color.FromArgb(Channel(0), Channel(2), Channel(4), Channel(6));

        }



        // converts a value of the screen file into the given type: enums from value

        // names, colors from '#AARRGGBB', texts, bools and numbers by conversion,

        // a "$str" object by the type converter, lists and arrays item by item

        internal static object? ConvertToType(object? value, Type? targetType)

        {

            // Without a target type, or with object as the target, the JSON value passes through
            // unconverted.
            if (value == null || targetType == null || targetType == typeof(object))

                return value;

            // Nullable targets convert to their underlying type, so a long 5 aimed at int? comes
            // back as an int 5.
            Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (type.IsEnum)

                return ParseEnumValue(type, Convert.ToString(value, CultureInfo.InvariantCulture));

            if (type == typeof(Color))

                return ParseHexColor(Convert.ToString(value, CultureInfo.InvariantCulture));

            if (type == typeof(string))

                return Convert.ToString(value, CultureInfo.InvariantCulture);

            if (type == typeof(bool))

                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);

            // Remaining primitives such as int, float and char go through Convert.ChangeType,
            // which can throw OverflowException or InvalidCastException for values that do not
            // fit.
            if (type.IsPrimitive || type == typeof(decimal))

                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

            // a value given as "$str" text goes through the type converter

            if (value is IDictionary<string, object?> references

                && references.TryGetValue(StringValueKey, out object? reference) && reference is string text)

                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

            // lists and arrays component by component

            if (value is IEnumerable items && !(value is string))

            {

                // Element type comes from an array's element type or from a generic type's first
                // argument; any other enumerable target converts its items as plain object.
                Type elementType = type.IsArray ? type.GetElementType()!

                    : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);

                List<object?> converted =

                    items.Cast<object?>().Select(item => ConvertToType(item, elementType)).ToList();

                // Array targets, and non-generic collection targets, both get an array, so a
                // non-generic target receives an object[] built from the unconverted items.
                if (type.IsArray || !type.IsGenericType)

                {

                    Array array = Array.CreateInstance(elementType, converted.Count);

                    for (int i = 0; i < converted.Count; i++)

                        array.SetValue(converted[i], i);

                    return array;

                }

                // Whatever generic type is asked for, the result is a List of its first type
                // argument; for string a List<string?> is built directly.
                if (elementType == typeof(string))

                    return converted.Cast<string?>().ToList();

                var list = (IList)Activator.CreateInstance(

                    typeof(List<>).MakeGenericType(elementType))!;

                foreach (object? item in converted)

                    list.Add(item);

                return list;

            }

            return value;

        }



        // value name of an enum; flag enums allow comma separated value names

        // ("Left, Right")

        internal static object ParseEnumValue(Type enumType, string text)

        {

            // Enum.Parse also accepts a numeric text such as "7" and comma-separated names, and
            // ignoreCase lets "left" match Left.
            string name = text.Trim();

            object parsed;

            try

            {

                parsed = Enum.Parse(enumType, name, ignoreCase: true);

            }

            catch (ArgumentException)

            {

                // The message lists every name of the enum so the file can be corrected; the
                // original ArgumentException is dropped.
                throw new FormatException(EnumError(enumType, name));

            }

            // A number that parses but matches no member is rejected for ordinary enums; flags
            // enums skip this check so that combined values pass.
            if (!enumType.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(enumType, parsed))

                throw new FormatException(EnumError(enumType, name));

            return parsed;

        }



        private static string EnumError(Type enumType, string name) =>

            "'" + name + "' is not a value of " + enumType.Name + " - use one of: " +

            string.Join(", ", Enum.GetNames(enumType));



        // equality of two values of the file; numbers with a tolerance, objects

        // and lists member by member

        internal static bool JsonValuesEqual(object? left, object? right)

        {

            // Null equals only null; a missing value and a present one always differ.
            if (left == null || right == null)

                return left == null && right == null;

            // Numbers of any type compare as doubles with a 1e-9 tolerance, so the long 1 read
            // from JSON equals the double 1.0 produced by ToPlainValue.
            if (IsNumber(left) && IsNumber(right))

                return Math.Abs(Convert.ToDouble(left, CultureInfo.InvariantCulture)

                    - Convert.ToDouble(right, CultureInfo.InvariantCulture)) < 1e-09;

            // Text and bools use Equals, so the text "true" does not equal the bool true.
            if (left is string || left is bool)

                return left.Equals(right);

            // With equal counts, every left key found in the right node means both nodes have the
            // same keys; order of keys does not matter.
            if (left is IDictionary<string, object?> leftNode && right is IDictionary<string, object?> rightNode)

                return leftNode.Count == rightNode.Count && leftNode.All(entry =>

                    rightNode.TryGetValue(entry.Key, out object? other) && JsonValuesEqual(entry.Value, other));

            // Lists compare in order, item by item, so [1, 2] and [2, 1] differ.
            if (left is IEnumerable leftItems && right is IEnumerable rightItems && !(left is string) && !(right is string))

            {

                List<object> leftList = leftItems.Cast<object>().ToList();

                List<object> rightList = rightItems.Cast<object>().ToList();

                if (leftList.Count == rightList.Count)

                    return leftList.Zip(rightList, (first, second) => JsonValuesEqual(first, second)).All(equal => equal);

                return false;

            }

            return false;

        }



        /// <summary>
        /// Covers every built-in integer and floating type, so values from ConvertJsonToken (long,
        /// double) and raw .NET property values both count as numbers.
        /// </summary>
        private static bool IsNumber(object value) =>

            value is long || value is int || value is double || value is float || value is decimal ||

            value is short || value is byte || value is uint || value is ulong || value is ushort || value is sbyte;



        /// <summary>
        /// Starts a node for the given type; properties and children are added by the caller.
        /// </summary>
        internal static Dictionary<string, object?> CreateTypedNode(string typeName) =>

            new Dictionary<string, object?> { [TypeKey] = typeName };



        internal static bool IsTypedNode(object? value) =>

            value is IDictionary<string, object?> node && node.ContainsKey(TypeKey);



        internal static bool IsMultiLanguageNode(object? value) =>

            value is IDictionary<string, object?> node && node.ContainsKey(MultiLanguageKey);



        /// <summary>
        /// A "$type" entry that is not text gives null, the same as a missing one.
        /// </summary>
        internal static string? GetTypeName(IDictionary<string, object?> node)

        {

            if (!node.TryGetValue(TypeKey, out object? typeName))

                return null;

            return typeName as string;

        }



        // property of a node from its read-write or read-only group

        internal static object? GetProperty(IDictionary<string, object?> node, string name)

        {

            // The "rw" group is searched first, so a name present in both groups yields its
            // read-write value.
            foreach (string groupName in new string[] { ReadWriteGroup, ReadOnlyGroup })

            {

                if (node.TryGetValue(groupName, out object? group)

                    && group is IDictionary<string, object?> properties

                    && properties.TryGetValue(name, out object? value))

                    return value;

            }

            // A missing property and one stored as null both give null, so callers cannot tell
            // them apart.
            return null;

        }



        /// <summary>
        /// An entry that exists but is not an object, such as a list, also gives null.
        /// </summary>
        internal static IDictionary<string, object?>? GetChildNode(IDictionary<string, object?> node, string name)

        {

            if (!node.TryGetValue(name, out object? child))

                return null;

            return child as IDictionary<string, object?>;

        }



        // the nodes of a composition of a node ("comp" / group name)

        internal static IEnumerable<IDictionary<string, object?>> EnumerateCompositionChildren(

            IDictionary<string, object?> node, string group)

        {

            // Lazy iterator: nothing is read until the result is enumerated, and a missing "comp",
            // missing group or non-list entry yields an empty sequence.
            IDictionary<string, object?>? composition = GetChildNode(node, CompositionGroup);

            if (composition == null || !composition.TryGetValue(group, out object? children)

                || !(children is IEnumerable items))

                yield break;

            foreach (object? child in items)

            {

                // List entries that are not objects are skipped silently.
                if (child is IDictionary<string, object?> childNode)

                    yield return childNode;

            }

        }



        internal static bool HasIdentity(IDictionary<string, object?> node) =>

            ItemIdentityKeys.Any(key => GetProperty(node, key) != null);



        /// <summary>
        /// Indented output with a trailing newline, so each file ends with a line break.
        /// </summary>
        internal static string Serialize(Dictionary<string, object?> envelope) =>

            JsonConvert.SerializeObject(envelope, Formatting.Indented) + "\n";



        internal static void WriteScreenFile(string path, Dictionary<string, object?> envelope)

        {

            // Creates the target folder first, so a file can be written into a screen group folder
            // that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // The UTF8Encoding(false) writer adds no byte order mark.
            File.WriteAllText(path, Serialize(envelope), new UTF8Encoding(false));

        }



        internal static Dictionary<string, object?> ReadScreenFile(string path)

        {

            // DateParseHandling.None keeps date-like texts as strings; otherwise Json.NET would
            // turn them into DateTime tokens, and the default branch of ConvertJsonToken would
            // then give a reformatted text.
            Dictionary<string, object?>? envelope =

                ConvertJsonToken(JToken.ReadFrom(new JsonTextReader(new StringReader(File.ReadAllText(path, Encoding.UTF8))) { DateParseHandling = DateParseHandling.None })) as Dictionary<string, object?>;

            // A file whose top level is an array or a plain value converts to something other than
            // a dictionary and is rejected here.
            if (envelope == null)

                throw new InvalidDataException(Path.GetFileName(path) + " is not a JSON object");

            // A "format" entry that is not text counts as missing and is reported as 'missing'.
            string? format = envelope.TryGetValue("format", out object? formatValue) ? formatValue as string : null;

            if (format != FormatIdentifier)

                throw new InvalidDataException(Path.GetFileName(path)

                    + " is not a WinCC Unified screen file of PelsaRo Import for TiaPortal (format '"

                    + (format ?? "missing") + "')");

            // The "content" entry must be a typed node; the envelope is returned whole, so callers
            // read "content" themselves.
            if (!envelope.TryGetValue("content", out object? content) || !IsTypedNode(content))

                throw new InvalidDataException(Path.GetFileName(path) + " has no screen content");

            return envelope;

        }



        internal static object? ConvertJsonToken(JToken token)

        {

            switch (token.Type)

            {

                case JTokenType.Object:

                    // Keys are compared ordinally, so property names are case-sensitive, matching
                    // the ordinal lookups used elsewhere.
                    Dictionary<string, object?> node = new Dictionary<string, object?>(StringComparer.Ordinal);

                    foreach (JProperty property in ((JObject)token).Properties())

                        node[property.Name] = ConvertJsonToken(property.Value);

                    return node;

                case JTokenType.Array:

                    return ((JArray)token).Select(child => ConvertJsonToken(child)).ToList();

                // Json.NET stores integers as long, or as another type when they are too large for
                // long; those larger values become double.
                case JTokenType.Integer:

                    object? raw = ((JValue)token).Value;

                    if (raw is long whole)

                        return whole;

                    if (raw is int small)

                        return (long)small;

                    return (double)token;

                case JTokenType.Float:

                    return token.Value<double>();

                case JTokenType.Boolean:

                    return token.Value<bool>();

                case JTokenType.Null:

                case JTokenType.Undefined:

                    return null;

                // Strings, and any other token kind, become text through ToString.
                default:

                    return token.ToString();

            }

        }



        /// <summary>
        /// Each character that the platform forbids in file names becomes '_', and the result is
        /// trimmed: "Main/Screen" gives "Main_Screen".
        /// </summary>
        internal static string SanitizeFileName(string name)

        {

            char[] invalid = Path.GetInvalidFileNameChars();

            StringBuilder builder = new StringBuilder(name.Length);

            foreach (char character in name)

                builder.Append(Array.IndexOf(invalid, character) >= 0 ? '_' : character);

            string result = builder.ToString().Trim();

            // A name that is empty, or made of spaces only, becomes "_", so a file name is never
            // empty.
            return result.Length != 0 ? result : "_";

        }



        // names of the small items at the left edge and at the top edge of the

        // screen that meet each other (or are the same item) - where grouped

        // items end up

        internal static List<string> GetNamesWithinBounds(IReadOnlyList<ScreenItemBounds> items,

            double screenWidth, double screenHeight, double share = 0.6)

        {

            // With a 1920 x 1080 screen and share 0.6, only items up to 1152 wide and 648 high
            // count; a screen size of 0 or less removes that limit.
            double maxWidth = screenWidth > 0d ? share * screenWidth : double.MaxValue;

            double maxHeight = screenHeight > 0d ? share * screenHeight : double.MaxValue;

            List<ScreenItemBounds> candidates =

                items.Where(item => item.GetWidth() <= maxWidth && item.GetHeight() <= maxHeight).ToList();

            // An item counts as being at the left or top edge when that coordinate lies within 0.5
            // of zero.
            List<ScreenItemBounds> atLeft = candidates.Where(item => Math.Abs(item.GetLeft()) < 0.5).ToList();

            List<ScreenItemBounds> atTop = candidates.Where(item => Math.Abs(item.GetTop()) < 0.5).ToList();

            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            foreach (ScreenItemBounds left in atLeft)

            {

                foreach (ScreenItemBounds top in atTop)

                {

                    // An item at (0,0) appears in both lists and is named through the equal-name
                    // test; an item at (0,100,50,50) and one at (30,0,40,120) touch, so both are
                    // named.
                    if (left.GetName() == top.GetName() || Touch(left, top))

                    {

                        names.Add(left.GetName());

                        names.Add(top.GetName());

                    }

                }

            }

            // The result follows the order of the input items without duplicates; items sharing a
            // matched name are all covered by that one name.
            return items.Where(item => names.Contains(item.GetName())).Select(item => item.GetName()).Distinct().ToList();

        }



        /// <summary>
        /// True when the two rectangles overlap or lie within 0.5 of each other on both axes; edges
        /// that only meet also count.
        /// </summary>
        private static bool Touch(ScreenItemBounds first, ScreenItemBounds second) =>

            first.GetLeft() <= second.GetLeft() + second.GetWidth() + 0.5 &&

            second.GetLeft() <= first.GetLeft() + first.GetWidth() + 0.5 &&

            first.GetTop() <= second.GetTop() + second.GetHeight() + 0.5 &&

            second.GetTop() <= first.GetTop() + first.GetHeight() + 0.5;



        // bounds of a screen item - from Left/Top/Width/Height or from the center

        // and the radius of a round item

        internal static ScreenItemBounds? ReadBounds(IDictionary<string, object?> item)

        {

            // An item without a text "Name" gets an empty name, so all such items share one name
            // in later lookups.
            string name = GetProperty(item, "Name") as string ?? "";

            // optional double property (absent or not a number: null)

            double? DoubleProperty(string key)

            {

                object? value = GetProperty(item, key);

                return value == null || !IsNumber(value) ? null :

                    (double?)Convert.ToDouble(value, CultureInfo.InvariantCulture);

            }

            // Left/Top take precedence; an item with Left but no Top falls through to the center
            // form. A missing Width or Height gives 0.
            double? left = DoubleProperty("Left");

            if (left.HasValue)

            {

                double? top = DoubleProperty("Top");

                if (top.HasValue)

                    return new ScreenItemBounds(name, left.Value, top.Value,

                        DoubleProperty("Width").GetValueOrDefault(), DoubleProperty("Height").GetValueOrDefault());

            }

            double? centerX = DoubleProperty("CenterX");

            if (centerX.HasValue)

            {

                double? centerY = DoubleProperty("CenterY");

                if (centerY.HasValue)

                {

                    // "Radius" serves both axes when present; CenterX 100, CenterY 50 and Radius
                    // 20 give bounds (80, 30, 40, 40).
                    double radiusX = DoubleProperty("Radius") ?? DoubleProperty("RadiusX").GetValueOrDefault();

                    double radiusY = DoubleProperty("Radius") ?? DoubleProperty("RadiusY").GetValueOrDefault();

                    return new ScreenItemBounds(name, centerX.Value - radiusX, centerY.Value - radiusY,

                        2d * radiusX, 2d * radiusY);

                }

            }

            // Items with neither form of position get no bounds and are left out of the
            // grouped-item check.
            return null;

        }



        // names of the screen items that are probably items of groups

        internal static List<string> FindGroupedItemCandidates(IDictionary<string, object?> screenNode)

        {

            // double property of the screen (0 when absent)

            double ReadDoubleProperty(string key)

            {

                // A missing or non-numeric screen Width or Height gives 0, which makes
                // GetNamesWithinBounds apply no size limit on that axis.
                object? value = GetProperty(screenNode, key);

                return value == null || !IsNumber(value) ? 0 :

                    Convert.ToDouble(value, CultureInfo.InvariantCulture);

            }

            // Only the "ScreenItems" list of the screen's "comp" is checked; items without
            // readable bounds are dropped.
            List<ScreenItemBounds> bounds = EnumerateCompositionChildren(screenNode, "ScreenItems")

                .Select(item => ReadBounds(item))

                .Where(item => item.HasValue)

                .Select(item => item!.Value)

                .ToList();

            return GetNamesWithinBounds(bounds, ReadDoubleProperty("Width"), ReadDoubleProperty("Height"), 0.6);

        }



        /// <summary>
        /// fileKept adds a sentence stating that the file of an earlier import was left unchanged.
        /// </summary>
        internal static string GroupedItemsError(string screenName, bool fileKept) =>

            "Screen '" + screenName + "' was not imported: it contains groups of screen items. TIA Portal Openness gives grouped items positions relative to their group, so the file would put them in the top left corner of the screen. Open the screen in TIA Portal, select all (Ctrl+A) and choose Ungroup - a group inside a group needs Ungroup again - then import it again; Ctrl+Z in TIA Portal restores the groups afterwards."

            + (fileKept ? " The file of an earlier import was left unchanged." : "");



        internal static string GroupedItemsWarning(string screenName) =>

            "Screen '" + screenName + "' was imported although it probably contains groups of screen items (your choice). If it has groups, their items are in the top left corner of the file - writing it back to TIA Portal would put them there.";



        internal static string GroupedItemsNotWrittenReason() =>

            "it contains groups of screen items, so the import from TIA Portal writes no file of it (ungroup it in TIA Portal and import it again)";



        internal static string GroupedItemsKeptReason() =>

            "it may contain groups of screen items and has no file - kept (import it from TIA Portal with the screen format yaml, which keeps the groups, then clean up again)";



        // a temporary screen name that does not exist yet

        internal static string NewTempName(Func<string, bool> exists, Func<string>? random = null)

        {

            // By default each try uses the first 8 hex digits of a new GUID.
            if (random == null)

                random = () => Guid.NewGuid().ToString("N").Substring(0, 8);

            // After 100 names that all exist the method gives up with InvalidOperationException; a
            // random function that always returns the same taken value ends there.
            for (int attempt = 0; attempt < 100; attempt++)

            {

                string name = TempScreenPrefix + random();

                if (!exists(name))

                    return name;

            }

            throw new InvalidOperationException("No free temporary name for the new screen");

        }



        /// <summary>
        /// Ordinal and case-sensitive: a name that starts with the prefix in other casing is not
        /// taken as temporary.
        /// </summary>
        internal static bool IsTempName(string? name) =>

            name != null && name.StartsWith(TempScreenPrefix, StringComparison.Ordinal);



        /// <summary>
        /// Only direct items of "ScreenItems" are checked, by an exact match of their "$type".
        /// </summary>
        internal static bool HasDynamicWidgets(IDictionary<string, object?> screenNode) =>

            EnumerateCompositionChildren(screenNode, "ScreenItems").Any(item => GetTypeName(item) == WidgetContainerType);



        // how the dynamic widgets of the file are kept on the screen in TIA Portal

        // (target: name and type of the screen items there, in drawing order)

        internal static PlannedWidgetChanges PlanWidgetChanges(IDictionary<string, object?> screenNode,

            IReadOnlyList<KeyValuePair<string, string>>? target)

        {

            PlannedWidgetChanges plan = new PlannedWidgetChanges();

            // Each file item becomes a (name, type) pair in file order; a missing name or type
            // gives an empty string.
            List<KeyValuePair<string, string>> items = EnumerateCompositionChildren(screenNode, "ScreenItems")

                .Select(item => new KeyValuePair<string, string>(GetProperty(item, "Name") as string ?? "", GetTypeName(item) ?? ""))

                .ToList();

            plan.GetWidgetNames().AddRange(items.Where(item => item.Value == WidgetContainerType).Select(item => item.Key));

            // A file without widget containers returns a plan whose lists are all empty.
            if (plan.GetWidgetNames().Count == 0)

                return plan;

            // A null target counts as an empty screen, so every widget is then reported as
            // unplaced.
            IReadOnlyList<KeyValuePair<string, string>> targetItems = target ?? new List<KeyValuePair<string, string>>();

            // A widget counts as placed only when the target holds the same name with the widget
            // container type; a matching name of another type does not count.
            plan.GetUnplacedWidgetNames().AddRange(plan.GetWidgetNames().Where(widget =>

                !targetItems.Any(item => item.Key == widget && item.Value == WidgetContainerType)));

            // When any widget is unplaced, the plan stops here with no moved widgets and no
            // dependencies.
            if (plan.GetUnplacedWidgetNames().Count > 0)

                return plan;

            // Length of the common leading run: the positions where file and target hold the same
            // name and type.
            int common = 0;

            while (common < items.Count && common < targetItems.Count

                && items[common].Key == targetItems[common].Key && items[common].Value == targetItems[common].Value)

                common++;

            int lastWidget = items.FindLastIndex(item => item.Value == WidgetContainerType);

            HashSet<string> kept = new HashSet<string>(StringComparer.Ordinal);

            // When that run covers the last widget, every item up to it stays where it is;
            // otherwise the run is kept together with every widget, placed or not within it.
            if (common > lastWidget)

            {

                for (int i = 0; i <= lastWidget; i++)

                    kept.Add(items[i].Key);

            }

            else

            {

                for (int i = 0; i < common; i++)

                    kept.Add(items[i].Key);

                foreach (string widget in plan.GetWidgetNames())

                    kept.Add(widget);

            }

            // Kept items take their TIA Portal order and come first; the rest of the file follows
            // in file order. All file items are then in order, since run items and widgets are all
            // in the target.
            plan.GetMovedWidgetNames().AddRange(targetItems.Where(item => kept.Contains(item.Key)).Select(item => item.Key));

            List<string> order = plan.GetMovedWidgetNames()

                .Concat(items.Select(item => item.Key).Where(key => !kept.Contains(key)))

                .ToList();

            // A name that occurs twice keeps only its last index here.
            Dictionary<string, int> fileIndex = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < items.Count; i++)

                fileIndex[items[i].Key] = i;

            Dictionary<string, int> resultIndex = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < order.Count; i++)

                resultIndex[order[i]] = i;

            foreach (string widget in plan.GetWidgetNames())

            {

                // Items whose order against this widget differs between file and result. File [A,
                // W, B] with target [B, W]: the run is empty, so kept is {W} and the order becomes
                // [W, A, B]; A moves from before W to after it, giving W the list [A].
                List<string> changed = items.Select(item => item.Key)

                    .Where(key => key != widget

                        && !((fileIndex[key] < fileIndex[widget]) == (resultIndex[key] < resultIndex[widget])))

                    .ToList();

                if (changed.Count > 0)

                    plan.GetWidgetDependencies()[widget] = changed;

            }

            return plan;

        }



        /// <summary>
        /// screenExists picks between "not on the screen in TIA Portal" and "does not exist in TIA
        /// Portal"; the rest of the text is the same.
        /// </summary>
        internal static string DynamicWidgetsMissingMessage(string screenName, IReadOnlyList<string> widgets, bool screenExists)

        {

            string names = string.Join(", ", widgets.Select(widget => "'" + widget + "'"));

            return "Screen '" + screenName + "' was not written: "

                + (screenExists

                    ? "the dynamic widget(s) " + names + " of the file are not on the screen in TIA Portal. "

                    : "it holds the dynamic widget(s) " + names + " and does not exist in TIA Portal. ")

                + "TIA Portal Openness creates a dynamic widget only with its type and does not tell the type of one that exists, so the add-on cannot create it from a file. Place the widget(s) on the screen in TIA Portal with these names (Toolbox > Dynamic widgets) and export the file again - or remove them from the file.";

        }



        internal static string WidgetsInOtherFolderMessage(string screenName, IReadOnlyList<string> widgets,

            string screenGroup, string fileGroup) =>

            "Screen '" + screenName + "' was not written: its file is in the folder of the screen group '" + fileGroup

            + "', the screen is in '" + screenGroup + "' in TIA Portal. It holds the dynamic widget(s) "

            + string.Join(", ", widgets.Select(widget => "'" + widget + "'"))

            + ", which the add-on keeps only on the screen where they are (Openness cannot create them), and Openness cannot move a screen. Move the screen to '"

            + fileGroup + "' in TIA Portal or the file back to the folder of '" + screenGroup + "', then export it again.";



        internal static string WidgetsInPlaceMessage(string screenName, IReadOnlyList<string> widgets) =>

            "Screen '" + screenName + "' is written in place: its dynamic widget(s) "

            + string.Join(", ", widgets.Select(widget => "'" + widget + "'"))

            + " stay on the screen and take the values of the file (TIA Portal Openness cannot create a dynamic widget from a file).";



        internal static string DrawingOrderMessage(string screenName, string widget, IReadOnlyList<string> others) =>

            "Screen '" + screenName + "': the dynamic widget '" + widget + "' keeps its place in TIA Portal, so its drawing order against "

            + string.Join(", ", others.Select(other => "'" + other + "'"))

            + " is not that of the file - check the screen in TIA Portal.";



        /// <summary>
        /// Immutable rectangle in screen units: left and top are the upper-left corner, with width
        /// and height going right and down.
        /// </summary>
        internal readonly struct ScreenItemBounds

        {

            private readonly string name;

            private readonly double left;

            private readonly double top;

            private readonly double width;

            private readonly double height;



            internal ScreenItemBounds(string name, double left, double top, double width, double height)

            {

                this.name = name;

                this.left = left;

                this.top = top;

                this.width = width;

                this.height = height;

            }



            internal string GetName() => name;

            internal double GetLeft() => left;

            internal double GetTop() => top;

            internal double GetWidth() => width;

            internal double GetHeight() => height;

        }



        /// <summary>
        /// Filled only by PlanWidgetChanges; the getters return the live lists, so callers can also
        /// change them.
        /// </summary>
        internal sealed class PlannedWidgetChanges

        {

            private readonly List<string> widgetNames = new List<string>();

            private readonly List<string> unplacedWidgetNames = new List<string>();

            private readonly List<string> movedWidgetNames = new List<string>();

            /// <summary>
            /// Maps a widget name to the file items whose drawing order against it differs from the
            /// file.
            /// </summary>
            private readonly Dictionary<string, List<string>> widgetDependencies =

                new Dictionary<string, List<string>>(StringComparer.Ordinal);



            internal List<string> GetWidgetNames() => widgetNames;

            internal List<string> GetUnplacedWidgetNames() => unplacedWidgetNames;

            internal List<string> GetMovedWidgetNames() => movedWidgetNames;

            internal Dictionary<string, List<string>> GetWidgetDependencies() => widgetDependencies;

            /// <summary>
            /// True only when the file has widgets and none of them is missing from the target
            /// screen.
            /// </summary>
            internal bool AllWidgetsUnplaced() => GetWidgetNames().Count > 0 && GetUnplacedWidgetNames().Count == 0;

        }

    }

}

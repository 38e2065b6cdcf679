/*
 * Reads a dynamic SVG widget file and the JSON bindings file that sits next to it.
 * TagTableExporter takes the widget name, display name and parameters from the root's hmi:self
 * element, and the canvas size from viewBox or from width/height. BindingsFile finds its file with
 * GetBindingsPath, reads each parameter's direction and each instance's parameter-to-tag map, and
 * rejects a file with no named instance. A caller then picks one instance with FindInstance. All
 * three types are read-only once built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace App.MultiLingual
{
    /// <summary>
    /// The part of an `EXTENDED.*` dynamic SVG widget that the add-on needs: its name and display name, its exposed parameters
    /// and its canvas size.
    /// </summary>
    internal sealed class TagTableExporter
    {
        /// <summary>
        /// The self and paramDef elements are looked up in this namespace, so elements under any
        /// other namespace URI are not found.
        /// </summary>
        internal const string HmiNamespaceUri = "http://svg.siemens.com/hmi/";

        /// <summary>
        /// Compared ordinally, so "Extended.Valve" fails the check just like a name without the
        /// prefix.
        /// </summary>
        internal const string ExtendedNamePrefix = "extended.";

        private readonly string widget;
        private readonly string displayName;
        private readonly double width;
        private readonly double height;
        /// <summary>
        /// In paramDef document order, with blank names already dropped; duplicate names are kept.
        /// </summary>
        private readonly IReadOnlyList<ParsedBlockInfo> parameters;

        /// <summary>
        /// Private: instances come only from LoadFromFile or FromDocument, which have already
        /// checked the name.
        /// </summary>
        private TagTableExporter(string widget, string displayName, double width, double height,
            IReadOnlyList<ParsedBlockInfo> parameters)
        {
            this.widget = widget;
            this.displayName = displayName;
            this.width = width;
            this.height = height;
            this.parameters = parameters;
        }

        internal string GetWidgetName()
        {
            return widget;
        }

        internal string GetDisplayName()
        {
            return displayName;
        }

        internal double GetWidth()
        {
            return width;
        }

        internal double GetHeight()
        {
            return height;
        }

        internal IReadOnlyList<ParsedBlockInfo> GetParameters()
        {
            return parameters;
        }

        /// <summary>
        /// Reads the widget definition from an SVG file: the widget names itself in the <c>hmi</c> header
        /// (<c>&lt;hmi:self name="..." displayName="..."&gt;</c>) and exposes its parameters as <c>&lt;hmi:paramDef&gt;</c> elements.
        /// </summary>
        internal static TagTableExporter LoadFromFile(string file)
        {
            // Ignore lets a file with a DOCTYPE load instead of throwing under the reader's
            // default of Prohibit, and the null resolver means no external resource is fetched.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(file, settings))
            {
                // Only the file name, not its folder, goes into the error messages.
                return FromDocument(XDocument.Load(reader), Path.GetFileName(file));
            }
        }

        /// <summary>Reads the widget definition from an already-loaded document (see <see cref="LoadFromFile(string)"/>).</summary>
        internal static TagTableExporter FromDocument(XDocument document, string fileName)
        {
            XNamespace s = HmiNamespaceUri;
            XElement svg = document.Root;
            if (svg == null)
            {
                throw new InvalidDataException(fileName + ": empty document");
            }

            // Only a direct child of the root counts; an hmi:self nested deeper gives this error.
            XElement self = svg.Element(s + "self");
            if (self == null)
            {
                throw new InvalidDataException(fileName + ": no <hmi:self> - not a dynamic SVG widget");
            }

            // A missing name attribute becomes "" and fails the prefix check; "extended." alone is
            // rejected by the length test because nothing follows the prefix.
            string widget = (((string) self.Attribute("name")) ?? "").Trim();
            if (!widget.StartsWith(ExtendedNamePrefix, StringComparison.Ordinal) || widget.Length == ExtendedNamePrefix.Length)
            {
                throw new InvalidDataException(fileName + ": <hmi:self name=\"" + widget +
                    "\"> - the widget name must start with '" + ExtendedNamePrefix + "'");
            }

            string displayName = (((string) self.Attribute("displayName")) ?? "").Trim();
            if (displayName.Length == 0)
            {
                // For example "extended.Valve" without a displayName gets the display name
                // "Valve".
                displayName = widget.Substring(ExtendedNamePrefix.Length);
            }

            // A missing attribute casts to null and becomes "". two-way is true only for "true" in
            // any case, so "1" or "yes" read as false.
            List<ParsedBlockInfo> parameters = self.Elements(s + "paramDef")
                .Select(paramDef => new ParsedBlockInfo(
                    (((string) paramDef.Attribute("name")) ?? "").Trim(),
                    (((string) paramDef.Attribute("type")) ?? "").Trim(),
                    string.Equals((string) paramDef.Attribute("two-way"), "true", StringComparison.OrdinalIgnoreCase)))
                .Where(parameter => parameter.Name.Length > 0)
                .ToList();

            double width;
            double height;
            SvgSize(svg, out width, out height);
            return new TagTableExporter(widget, displayName, width, height, parameters);
        }

        /// <summary>The canvas size: viewBox="0 0 w h"; otherwise width/height as declared.</summary>
        private static void SvgSize(XElement svg, out double width, out double height)
        {
            // Set first because the out parameters must be assigned; TryParse overwrites them with
            // 0 when a part cannot be parsed.
            width = 0;
            height = 0;
            // Splits on spaces, commas and line breaks, so "0,0,132,80" and "0 0 132 80" both give
            // 132 by 80; min-x and min-y are ignored.
            string[] vb = (((string) svg.Attribute("viewBox")) ?? "")
                .Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The viewBox wins only with exactly four parts and a positive, parseable width and
            // height; otherwise both values come from the attributes below.
            if (vb.Length == 4
                && double.TryParse(vb[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                && double.TryParse(vb[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height)
                && width > 0 && height > 0)
            {
                return;
            }

            // A missing or unreadable attribute yields 0, so the size can be 0 by 0 when neither
            // source is usable.
            width = FirstNumber((string) svg.Attribute("width"));
            height = FirstNumber((string) svg.Attribute("height"));
        }

        /// <summary>The leading number of an attribute value, e.g. 132 for "132" and "132mm".</summary>
        private static double FirstNumber(string value)
        {
            double result;
            // Keeps the leading digits and dots only: "132mm" gives 132, "12.5px" 12.5, "1e3" 1,
            // while "-5" or "1.2.3" fail to parse and give 0.
            return double.TryParse(
                new string((value ?? "").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result)
                ? result
                : 0;
        }
    }

    /// <summary>One instance of a bindings file: its name and the PLC tag each of its parameters is bound to.</summary>
    internal sealed class WidgetInstanceBinding
    {
        private readonly string instanceName;
        /// <summary>
        /// Keyed by parameter name, ordinal and case-sensitive; Parse stores only non-blank,
        /// trimmed tag symbols.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> tags;

        internal WidgetInstanceBinding(string instanceName, IReadOnlyDictionary<string, string> tags)
        {
            this.instanceName = instanceName;
            this.tags = tags;
        }

        internal string GetInstanceName()
        {
            return instanceName;
        }

        internal IReadOnlyDictionary<string, string> GetTags()
        {
            return tags;
        }
    }

    /// <summary>
    /// The bindings file next to a widget file (suffix <see cref="BindingsFileSuffix"/>): the direction of each parameter and,
    /// for each instance, the PLC tags its parameters are bound to.
    /// </summary>
    internal sealed class BindingsFile
    {
        internal const string BindingsFileSuffix = ".bindings.json";

        private readonly string widget;
        private readonly string widgetFile;
        private readonly IReadOnlyDictionary<string, string> parameters;
        private readonly IReadOnlyList<WidgetInstanceBinding> instances;

        private BindingsFile(string widget, string widgetFile,
            IReadOnlyDictionary<string, string> parameters, IReadOnlyList<WidgetInstanceBinding> instances)
        {
            this.widget = widget;
            this.widgetFile = widgetFile;
            this.parameters = parameters;
            this.instances = instances;
        }

        /// <summary>The widget the bindings were generated for.</summary>
        internal string WidgetName => widget;

        /// <summary>The name of the widget file.</summary>
        internal string WidgetFile => widgetFile;

        /// <summary>The direction ("in" or "out") of each parameter.</summary>
        internal IReadOnlyDictionary<string, string> GetDirections()
        {
            return parameters;
        }

        internal IReadOnlyList<WidgetInstanceBinding> GetInstances()
        {
            return instances;
        }

        /// <summary><c>true</c> when the bindings file declares the parameter as an output.</summary>
        internal bool IsOutput(string name)
        {
            string direction;
            // Parse has already trimmed and lower-cased directions, so " OUT " counts; a parameter
            // that is not listed is not an output.
            return parameters.TryGetValue(name, out direction) && direction == "out";
        }

        /// <summary>The path of the bindings file that belongs to a widget file.</summary>
        internal static string GetBindingsPath(string widgetFile)
        {
            // For example "C:\w\Valve.svg" gives "C:\w\Valve.bindings.json"; with no directory
            // part, the bare file name is returned.
            return Path.Combine(Path.GetDirectoryName(widgetFile) ?? "", Path.GetFileNameWithoutExtension(widgetFile) + BindingsFileSuffix);
        }

        /// <summary>Reads a bindings file.</summary>
        /// <param name="file">The bindings file.</param>
        internal static BindingsFile LoadFromFile(string file)
        {
            // The file is read as UTF-8; the file name alone goes into the error messages.
            return Parse(File.ReadAllText(file, System.Text.Encoding.UTF8), Path.GetFileName(file));
        }

        /// <summary>Reads a bindings file from its text.</summary>
        /// <param name="json">The bindings text.</param>
        /// <param name="fileName">For the error messages.</param>
        internal static BindingsFile Parse(string json, string fileName)
        {
            Newtonsoft.Json.Linq.JObject bindings;
            try
            {
                // Text that cannot be parsed as a JSON object raises a JsonException, which is
                // rethrown as InvalidDataException so callers handle one exception type.
                bindings = Newtonsoft.Json.Linq.JObject.Parse(json);
            }
            catch (Newtonsoft.Json.JsonException error)
            {
                throw new InvalidDataException(fileName + ": not a bindings file (" + error.Message + ")");
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            // A missing or non-array "parameters" gives no directions, and elements that are not
            // objects are skipped; a repeated name keeps the last direction.
            foreach (Newtonsoft.Json.Linq.JObject parameter in (bindings["parameters"] as Newtonsoft.Json.Linq.JArray)
                     ?.OfType<Newtonsoft.Json.Linq.JObject>() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
            {
                string name = (string) parameter["name"];
                if (!string.IsNullOrEmpty(name))
                {
                    // A missing direction defaults to "in".
                    parameters[name] = (((string) parameter["direction"]) ?? "in").Trim().ToLowerInvariant();
                }
            }

            List<WidgetInstanceBinding> instances = new List<WidgetInstanceBinding>();
            foreach (Newtonsoft.Json.Linq.JObject instance in (bindings["instances"] as Newtonsoft.Json.Linq.JArray)
                     ?.OfType<Newtonsoft.Json.Linq.JObject>() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
            {
                // Trimmed here, so later lookups compare against trimmed names.
                string name = (((string) instance["instance"]) ?? "").Trim();
                Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Newtonsoft.Json.Linq.JProperty tag in (instance["tags"] as Newtonsoft.Json.Linq.JObject)
                         ?.Properties() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JProperty>())
                {
                    string symbol = (((string) tag.Value) ?? "").Trim();
                    // Blank or missing tag values are left out, so a parameter without a tag is
                    // absent from the map rather than mapped to "".
                    if (symbol.Length > 0)
                    {
                        tags[tag.Name] = symbol;
                    }
                }

                // An instance without a name is dropped even when it has tags.
                if (name.Length > 0)
                {
                    instances.Add(new WidgetInstanceBinding(name, tags));
                }
            }

            // Checked after filtering, so a file that lists only unnamed instances is rejected
            // too.
            if (instances.Count == 0)
            {
                throw new InvalidDataException(fileName + ": no instance of the FB - export the instance DB of the block and generate the widget again");
            }

            // widget and widgetFile are not validated and are null when their keys are absent.
            return new BindingsFile(
                (string) bindings["widget"],
                (string) bindings["widgetFile"],
                parameters,
                instances);
        }

        /// <summary>The instance of the given name (case-insensitive); without a name, the only instance of the file.</summary>
        internal WidgetInstanceBinding FindInstance(string name)
        {
            // With no name, the choice is only unambiguous for a single instance; Parse guarantees
            // at least one, so this throws only when there are two or more and lists their names.
            if (string.IsNullOrWhiteSpace(name))
            {
                return instances.Count == 1
                    ? instances[0]
                    : throw new InvalidDataException("The bindings file lists several instances - choose one: " + Instances);
            }
            // Trims the requested name and ignores case; if two stored names differ only in case,
            // the first in file order wins.
            return instances.FirstOrDefault(
                       instance => string.Equals(instance.GetInstanceName(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidDataException("Instance '" + name + "' is not in the bindings file (instances: " + Instances + ")");
        }

        /// <summary>
        /// Comma-separated instance names, used only in the error messages above.
        /// </summary>
        private string Instances => string.Join(", ", instances.Select(instance => instance.GetInstanceName()));
    }
}

/*
 * Binds a dynamic WinCC Unified widget to HMI tags in a TIA Portal project, using a widget
 * description file and a bindings file that maps widget parameters to PLC members. RunBind runs on
 * a worker thread started by BindAsync and goes through a fixed sequence. It loads and checks both
 * files, finds the device's HMI software and a connection, and copies the widget file into the
 * project. It then gets or creates the target screen and places or reuses the widget container,
 * optionally on its own screen shown through a screen window. Finally it creates or retargets one
 * HMI tag per bound parameter and attaches tag dynamizations to the widget's interface properties.
 * Every returned result is an anonymous object with a success flag and the collected messages. The
 * static helpers share state with RunBind only through the lists and counters passed to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.Common;
using Siemens.Engineering.HmiUnified.HmiConnections;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.Dynamization;
using Siemens.Engineering.HmiUnified.UI.Enum;
using Siemens.Engineering.HmiUnified.UI.Parts;
using Siemens.Engineering.HmiUnified.UI.Screens;
using Siemens.Engineering.HW;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Verdrahtet ein dynamisches WinCC-Unified-Widget mit den Tags aus einer Bindings-Datei.
    ///
    /// Pro Aufruf:
    /// - die Widget-Datei in die UserFiles des Projekts uebernehmen,
    /// - den Bildschirm auf der HMI finden oder anlegen,
    /// - das Widget als HmiCustomWidgetContainer abstellen, auf Wunsch auf einem eigenen
    ///   Bildschirm, den ein Screen-Window auf dem Zielbildschirm zeigt,
    /// - eine HMI-Tabelle mit Tags auf die SPS-Variablen der Connection anlegen,
    /// - jede Interface-Eigenschaft per TagDynamization an das passende Tag koppeln.
    ///
    /// Warnungen aus der TIA-Validierung kommen als Nachrichten zurueck.
    /// </summary>
    public class WidgetBinder
    {
        /// <summary>
        /// Substring matched case-insensitively against the exception message from creating the
        /// widget container; a match is reported as widgetNotRegistered with instructions instead
        /// of letting the raw exception escape.
        /// </summary>
        private const string UnregisteredWidgetMessage = "No key exists for given contained type";

        /// <summary>
        /// Supplies the device lookup by name; it is required, so the constructor rejects null.
        /// </summary>
        private readonly DeviceLocator devices;

        public WidgetBinder(DeviceLocator devices)
        {
            if (devices == null) throw new ArgumentNullException("devices");

            this.devices = devices;
        }

        /// <summary>
        /// Runs the whole binding on a thread-pool thread and hands back the untyped result object;
        /// any exception RunBind does not catch faults the returned task instead of being thrown at
        /// this call.
        /// </summary>
        public Task<object> BindAsync(
            Project project,
            string deviceName,
            string widgetFilePath,
            ImportSettings op)
        {
            return Task.Run(() => RunBind(project, deviceName, widgetFilePath, op));
        }

        /// <summary>
        /// Each early return carries success false, an error text and the messages gathered so far,
        /// so every later step can rely on the project, both files, the device, the HMI software
        /// and the connection being present.
        /// </summary>
        private object RunBind(
            Project project,
            string deviceName,
            string widgetFilePath,
            ImportSettings op)
        {
            // messages holds per-action entries for the reply, while warnings holds plain texts
            // that become warning messages only at the very end, after validation has added its
            // own.
            List<ExportMessage> messages = new List<ExportMessage>();
            List<string> warnings = new List<string>();

            if (project == null)
            {
                return new
                {
                    success = false,
                    error = "No project selected",
                    messages = messages
                };
            }

            if (!System.IO.File.Exists(widgetFilePath))
            {
                return new
                {
                    success = false,
                    error = "Widget file not found: " + widgetFilePath,
                    messages = messages
                };
            }

            TagTableExporter identity;
            BindingsFile file;
            WidgetInstanceBinding bindings;
            // The bindings file path is op.Name when that is non-blank; otherwise
            // BindingsFile.GetBindingsPath derives it from the widget file path.
            string source = string.IsNullOrWhiteSpace(op.Name)
                ? BindingsFile.GetBindingsPath(widgetFilePath)
                : op.Name;

            // Only malformed or unreadable file errors become a failure result here; any other
            // exception from loading leaves RunBind and faults the task.
            try
            {
                // --- Widget-Beschreibung ---
                identity = TagTableExporter.LoadFromFile(widgetFilePath);

                // --- Bindings-Datei ---
                if (!System.IO.File.Exists(source))
                {
                    return new
                    {
                        success = false,
                        error = "Bindings file not found: " + source
                            + " - generate the widget with the bindings file (setting "
                            + "tiaViewer.svghmi.bindingsFile)",
                        messages = messages
                    };
                }

                file = BindingsFile.LoadFromFile(source);
                // op.Path selects which instance in the bindings file gets wired; that instance
                // supplies the instance name and the parameter-to-PLC-member map used below.
                bindings = file.FindInstance(op.Path);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is XmlException
                || ex is IOException)
            {
                // Datei defekt oder nicht lesbar — gut lesbar zurueckgeben, nicht als TIA-Fehler
                return new
                {
                    success = false,
                    error = ex.Message,
                    messages = messages
                };
            }

            // A mismatch between the widget name recorded in the bindings file and the loaded
            // widget only warns and binding goes on; an empty recorded name skips the check.
            if (!string.IsNullOrEmpty(file.WidgetName)
                && file.WidgetName != identity.GetWidgetName())
            {
                warnings.Add("The bindings file belongs to '" + file.WidgetName
                    + "', the widget is '" + identity.GetWidgetName() + "'");
            }

            // --- HMI-Software zur Device finden ---
            Device device = devices.FindDevice(deviceName);
            if (device == null)
            {
                return new
                {
                    success = false,
                    error = "Device not found: " + deviceName,
                    messages = messages
                };
            }

            // Searches the device items recursively and takes the first HMI software found.
            var hmiSoftware = FindHmiSoftware(device);
            if (hmiSoftware == null)
            {
                return new
                {
                    success = false,
                    error = "Device '" + deviceName + "' has no WinCC Unified HMI software",
                    messages = messages
                };
            }

            // --- Connection zum SPS-Partner ---
            string connectionResolution;
            // On failure connectionResolution holds the reason, including the list of available
            // connections where that helps.
            HmiConnection connection = ResolveConnection(hmiSoftware, op, out connectionResolution);
            if (connection == null)
            {
                return new
                {
                    success = false,
                    error = connectionResolution,
                    messages = messages
                };
            }

            // --- Widget-Datei ins Projekt uebernehmen, Bildschirm anlegen ---
            string widgetFileTarget = CopyWidgetFile(project, widgetFilePath, out string
                widgetFileStatus);
            // widgetFileStatus is copied, updated or unchanged; only updated adds the reminder
            // below, since the warning text tells the user to refresh the toolbox so instances
            // take the new version.
            messages.Add(ExportMessage.Info(
                System.IO.Path.GetFileName(widgetFileTarget),
                "Dynamic widget",
                "Widget file " + widgetFileStatus + ": " + widgetFileTarget));
            if (widgetFileStatus == "updated")
            {
                warnings.Add("The widget file changed: update Toolbox > Dynamic widgets in "
                    + "TIA Portal so that the widget instances take the new version");
            }

            // The screen name falls back to the widget's display name when op.Comment is blank;
            // the item name falls back to the display name joined with the instance name, e.g.
            // display name Pump and instance P1 pass Pump_P1 to SanitizeName.
            string screenName = Str(op.Comment) ?? identity.GetDisplayName();
            string itemName = Str(op.Category) ?? UdtExporter.SanitizeName(identity.GetDisplayName()
                + "_" + bindings.GetInstanceName());
            bool screenWasCreated;
            HmiScreen screen = GetOrCreateScreen(hmiSoftware, screenName, messages,
                out screenWasCreated);

            // Auf Wunsch bekommt das Widget einen eigenen Bildschirm in seiner Groesse; ein
            // Screen-Window auf dem Zielbildschirm zeigt ihn unverzerrt.
            uint ownWidth = 0;
            uint ownHeight = 0;
            // op.IsEnabled selects windowed mode, where the widget gets its own screen named like
            // the item and is shown through a screen window on the target screen; otherwise the
            // widget sits directly on the target screen.
            bool windowed = op.IsEnabled;
            HmiScreen widgetScreen;
            if (windowed)
            {
                // The widget's own size is computed from the widget and target screen dimensions.
                UdtExporter.CeilingSize(identity.GetWidth(), identity.GetHeight(), screen.Width,
                    screen.Height, out ownWidth, out ownHeight);
                // The widget's own screen takes itemName as its screen name; its width and height
                // are rewritten on every run, also when the screen already existed.
                widgetScreen = GetOrCreateScreen(hmiSoftware, itemName, messages, out _);
                widgetScreen.Width = ownWidth;
                widgetScreen.Height = ownHeight;
            }
            else
            {
                widgetScreen = screen;
            }

            // Idempotent: ein vorhandenes Widget wird per Namen wiedergefunden
            bool widgetWasCreated = false;
            HmiCustomWidgetContainer widget;
            // Finding the item by name lets repeated runs reuse the same container; an item of
            // another type under that name aborts the run instead of being replaced.
            HmiScreenItemBase existingItem = widgetScreen.ScreenItems.Find(itemName);
            if (existingItem != null)
            {
                widget = existingItem as HmiCustomWidgetContainer;
                if (widget == null)
                {
                    return new
                    {
                        success = false,
                        error = "Screen item '" + itemName + "' on screen '" + widgetScreen.Name
                            + "' is not a dynamic widget - choose another item name",
                        messages = messages
                    };
                }

                messages.Add(ExportMessage.Info(itemName, "Dynamic widget",
                    "Using the existing widget '" + itemName + "' on screen '"
                    + widgetScreen.Name + "'"));
            }
            else
            {
                try
                {
                    // The second argument is the widget type name; creation fails while the
                    // project does not know that type yet.
                    widget = widgetScreen.ScreenItems.Create<HmiCustomWidgetContainer>(itemName,
                        identity.GetWidgetName());
                }
                catch (Exception ex) when (ex.Message.IndexOf(UnregisteredWidgetMessage,
                    StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return new
                    {
                        success = false,
                        widgetNotRegistered = true,
                        error = "TIA Portal has not registered the widget '" + identity.GetWidgetName()
                            + "' yet. Open a screen of '" + deviceName + "', click Update in "
                            + "Toolbox > Dynamic widgets and run the binding again.",
                        widgetFile = widgetFileTarget,
                        widgetFileStatus,
                        screen = screenName,
                        screenCreated = screenWasCreated,
                        messages = messages
                    };
                }

                widgetWasCreated = true;
                // Size and position are set here only for a newly created container in direct
                // mode, so a reused widget keeps any manual placement; windowed mode places the
                // widget unconditionally further down.
                if (!windowed)
                {
                    // Fits the widget's size against the target screen's size and anchors the
                    // result at the top-left corner.
                    UdtExporter.ScaleToFit(identity.GetWidth(), identity.GetHeight(), screen.Width,
                        screen.Height, out uint fittedWidth, out uint fittedHeight);
                    widget.Left = 0;
                    widget.Top = 0;
                    widget.Width = fittedWidth;
                    widget.Height = fittedHeight;
                    messages.Add(ExportMessage.Success(itemName, "Dynamic widget", "", string.Format(
                        "Placed '{0}' as '{1}' on screen '{2}' ({3} x {4})",
                        identity.GetWidgetName(),
                        itemName,
                        screenName,
                        fittedWidth,
                        fittedHeight)));
                }
            }

            string widgetScreenWindow = null;
            HmiScreenWindow window = null;
            bool windowWasCreated = false;
            // In windowed mode the widget is reset to the origin and to its own screen's size on
            // every run, whether it was reused or newly created.
            if (windowed)
            {
                // Den eigenen Bildschirm fuellt das Widget unskaliert
                widget.Left = 0;
                widget.Top = 0;
                widget.Width = ownWidth;
                widget.Height = ownHeight;
                if (widgetWasCreated)
                {
                    messages.Add(ExportMessage.Success(itemName, "Dynamic widget", "", string.Format(
                        "Placed '{0}' as '{1}' at its own size ({2} x {3}) on screen '{4}'",
                        identity.GetWidgetName(),
                        itemName,
                        ownWidth,
                        ownHeight,
                        widgetScreen.Name)));
                }

                // The window name derives from the item name, e.g. Pump_P1 gives Pump_P1_Window,
                // so later runs find the same window again.
                widgetScreenWindow = itemName + "_Window";
                HmiScreenItemBase existingWindow = screen.ScreenItems.Find(widgetScreenWindow);
                if (existingWindow != null)
                {
                    window = existingWindow as HmiScreenWindow;
                    if (window == null)
                    {
                        return new
                        {
                            success = false,
                            error = "Screen item '" + widgetScreenWindow + "' on screen '"
                                + screenName + "' is not a screen window - choose another item "
                                + "name",
                            messages = messages
                        };
                    }
                }
                else
                {
                    // A new window covers the whole target screen with no adaption and automatic
                    // scroll bars, so the widget screen appears at its own size.
                    window = screen.ScreenItems.Create<HmiScreenWindow>(widgetScreenWindow);
                    window.Left = 0;
                    window.Top = 0;
                    window.Width = screen.Width;
                    window.Height = screen.Height;
                    window.Adaption = HmiScreenWindowAdaption.None;
                    window.HorizontalScrollBarVisibility = HmiScrollBarVisibility.Auto;
                    window.VerticalScrollBarVisibility = HmiScrollBarVisibility.Auto;
                    windowWasCreated = true;
                    messages.Add(ExportMessage.Success(widgetScreenWindow, "Screen window", "",
                        "Screen window '" + widgetScreenWindow + "' on screen '" + screenName
                        + "' shows '" + widgetScreen.Name
                        + "' unscaled, with scroll bars when it is smaller"));
                }

                // The displayed screen is assigned on every run, also for a reused window, so the
                // window always shows the widget's own screen.
                window.Screen = widgetScreen.Name;

                // Das Widget liegt jetzt eine Ebene tiefer; ein frueher direkt auf dem
                // Zielbildschirm abgestelltes waere ueberdeckt
                if (screen.ScreenItems.Find(itemName) is HmiCustomWidgetContainer)
                {
                    warnings.Add("Screen '" + screenName + "' still holds the widget '" + itemName
                        + "' placed directly by an earlier binding - delete it in TIA Portal, "
                        + "the screen window '" + widgetScreenWindow + "' shows the widget now");
                }
            }

            // The tag table name defaults to the sanitized display name; an existing table with
            // that name is reused rather than created again.
            string tableName = Str(op.Tag) ?? UdtExporter.SanitizeName(identity.GetDisplayName());
            HmiTagTable table = hmiSoftware.TagTables.Find(tableName)
                ?? hmiSoftware.TagTables.Create(tableName);

            // Ordinal set of the property names the placed container actually exposes, used to
            // skip bound parameters the registered widget lacks.
            var widgetProperties = new HashSet<string>(
                widget.Interface.Select(ch => ch.PropertyName),
                StringComparer.Ordinal);

            // --- HMI-Tag je gebundenem Parameter anlegen; nur fuer Parameter, die auch im
            // Interface des Widgets stehen ---
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            // targets maps parameter name to HMI tag name only for tags that CreateOrUpdateHmiTag
            // accepted; the dynamization loop binds exactly these.
            var tagCounts = new TagCounts();
            // Parameters with no entry in the bindings map are skipped silently, and bound
            // parameters missing from the widget interface are skipped with a warning.
            foreach (ParsedBlockInfo entry in identity.GetParameters())
            {
                if (!bindings.GetTags().TryGetValue(entry.Name, out string memberName))
                {
                    continue;
                }

                if (!widgetProperties.Contains(entry.Name))
                {
                    warnings.Add("Parameter '" + entry.Name
                        + "' is not in the interface of '" + itemName + "' - update Toolbox > "
                        + "Dynamic widgets and run the binding again");
                    continue;
                }

                // The tag name is built from instance and parameter name, so the same tag is found
                // by name on later runs.
                string hmiTag = UdtExporter.MakeCompositeName(bindings.GetInstanceName(), entry.Name);
                // op.IsVisible is passed on as keepBinding; a false return means the PLC member
                // could not be set, and the parameter then gets no dynamization.
                if (CreateOrUpdateHmiTag(hmiSoftware, table.Name, hmiTag, connection.Name
                    , memberName, op.IsVisible, tagCounts, warnings))
                {
                    targets[entry.Name] = hmiTag;
                }
            }

            // --- Interface-Eigenschaften per TagDynamization an die Tags koppeln ---
            int parametersBound = 0;
            int bindingsKept = 0;
            List<string> unbound = new List<string>();
            // Walks the container's real interface; properties without a target are skipped, and
            // only those missing from the bindings map altogether land in unbound, so a property
            // whose tag failed to connect appears in neither count nor list.
            foreach (HmiCustomControlInterface property in widget.Interface)
            {
                string propertyName = property.PropertyName;
                if (!targets.TryGetValue(propertyName, out string hmiTag))
                {
                    if (!bindings.GetTags().ContainsKey(propertyName))
                    {
                        unbound.Add(propertyName);
                    }
                    continue;
                }

                // ReadOnly is true unless the parameter is two-way in the widget description or
                // the bindings file marks it as output; e.g. a plain input gives true, an output
                // gives false, and a property absent from the parameter list counts as not
                // two-way.
                bool readOnly = !(identity.GetParameters()
                        .FirstOrDefault(parameter => parameter.Name == propertyName)
                        ?.IsTwoWay ?? false)
                    && !file.IsOutput(propertyName);

                // The dynamization is looked up under the property name, the same name used when
                // one is created below.
                DynamizationBase existing = property.Dynamizations.Find(propertyName);
                if (existing != null)
                {
                    // When the caller asks to keep bindings (op.IsVisible), any existing
                    // dynamization is left alone and only counted, whatever kind it is.
                    if (ExistenceRules.IsKept(true, !op.IsVisible))
                    {
                        bindingsKept++;
                        continue;
                    }

                    // An existing tag dynamization is retargeted in place and its read-only flag
                    // refreshed, rather than being deleted and recreated.
                    TagDynamization tagDynamization = existing as TagDynamization;
                    if (tagDynamization != null)
                    {
                        tagDynamization.Tag = hmiTag;
                        tagDynamization.ReadOnly = readOnly;
                        parametersBound++;
                        continue;
                    }

                    // Eine anders geartete Dynamisierung wird durch eine TagDynamization ersetzt
                    existing.Delete();
                }

                // Reached for properties with no dynamization or after deleting one of another
                // kind; retargeted and newly created ones both count toward parametersBound.
                TagDynamization created = property.Dynamizations.Create<TagDynamization>(propertyName);
                created.Tag = hmiTag;
                created.ReadOnly = readOnly;
                parametersBound++;
            }

            messages.Add(ExportMessage.Success(itemName, "Dynamic widget", "", string.Format(
                "Bound {0} parameter(s) of '{1}' to the tags of {2} (tag table '{3}', connection '{4}')",
                parametersBound,
                itemName,
                bindings.GetInstanceName(),
                table.Name,
                connection.Name)));

            int validationIssues = 0;
            // Distinct keeps one tag name from being validated twice; a tag that cannot be found
            // again by name is skipped.
            foreach (string hmiTag in targets.Values.Distinct())
            {
                HmiTag createdTag = hmiSoftware.Tags.Find(hmiTag);
                if (createdTag != null)
                {
                    // validationIssues counts only validation errors; validation warnings are
                    // added to warnings without raising the count.
                    validationIssues += AddValidation("HMI tag '" + hmiTag + "'", createdTag.Validate(),
                        warnings);
                }
            }
            validationIssues += AddValidation("Widget '" + itemName + "'", widget.Validate(),
                warnings);
            // window is non-null only in windowed mode, so only then is the screen window
            // validated.
            if (window != null)
            {
                validationIssues += AddValidation("Screen window '" + widgetScreenWindow + "'",
                    window.Validate(), warnings);
            }

            // Die Warnungen kommen im gleichen Reply zurueck wie die Aktionen selbst
            foreach (string warning in warnings)
            {
                // Every warning is attributed to the widget item name, whichever step produced it.
                messages.Add(ExportMessage.Warning(itemName, "Dynamic widget", warning));
            }

            // tagsBound, tagsRebound and tagsKeptManual report new, retargeted and untouched tags
            // from TagCounts; widgetScreen is null unless windowed mode was used.
            return new
            {
                success = true,
                widgetName = identity.GetWidgetName(),
                instanceName = bindings.GetInstanceName(),
                connection = connection.Name,
                widgetFile = widgetFileTarget,
                widgetFileStatus,
                screen = screenName,
                screenCreated = screenWasCreated,
                widgetScreen = windowed ? widgetScreen.Name : null,
                screenWindow = widgetScreenWindow,
                windowCreated = windowWasCreated,
                widget = itemName,
                widgetItemCreated = widgetWasCreated,
                hmiTagTable = table.Name,
                tagsBound = tagCounts.Created,
                tagsRebound = tagCounts.Updated,
                tagsKeptManual = tagCounts.Reused,
                parametersBound = parametersBound,
                bindingsKept = bindingsKept,
                unbound = unbound,
                validationIssues = validationIssues,
                warnings = warnings,
                messages = messages
            };
        }

        /// <summary>
        /// Sucht den Bildschirm per Namen und legt ihn an, wenn es ihn noch nicht gibt.
        /// </summary>
        private static HmiScreen GetOrCreateScreen(HmiSoftware hmiSoftware, string screenName,
            List<ExportMessage> messages, out bool wasCreated)
        {
            // A new screen is reported as a success message; a screen that already exists adds no
            // message.
            HmiScreen screen = hmiSoftware.Screens.Find(screenName);
            wasCreated = (screen == null);
            if (screen == null)
            {
                screen = hmiSoftware.Screens.Create(screenName);
                messages.Add(ExportMessage.Success(screenName, "Screen", "",
                    "Created screen: " + screenName));
            }
            return screen;
        }

        /// <summary>
        /// Ein vorhandenes Tag mit gleichem Namen wird auf die Connection und SPS-Variable
        /// gezielt, sofern es nicht beibehalten werden soll. Nur wenn kein Tag mit diesem
        /// Namen existiert, wird ein frisches angelegt; scheitert das Verbinden, wird es
        /// wieder geloescht.
        /// </summary>
        private static bool CreateOrUpdateHmiTag(HmiSoftware hmiSoftware, string tableName,
            string hmiTag, string connectionName, string memberName,
            bool keepBinding, TagCounts counts, List<string> warnings)
        {
            // Depending on ExistenceRules with keepBinding, an existing tag can be left untouched;
            // it then counts as reused and still returns true, so its parameter is bound to it.
            HmiTag tag = hmiSoftware.Tags.Find(hmiTag);
            bool wasCreated = (tag == null);
            if (!wasCreated && ExistenceRules.IsKept(true, !keepBinding))
            {
                counts.Reused++;
                return true;
            }

            // A new tag is created in the given table, while an existing tag stays in whatever
            // table it already belongs to.
            if (tag == null)
            {
                tag = hmiSoftware.Tags.Create(hmiTag, tableName);
            }

            // Any exception while setting connection or PLC member is reported as the PLC member
            // not being found, and the tag stays unbound.
            try
            {
                tag.Connection = connectionName;
                tag.PlcTag = memberName;
            }
            catch (Exception ex)
            {
                // Only a tag created in this call is deleted again, so a failed connection leaves
                // no new, half-configured tag; an existing tag is never deleted here.
                if (wasCreated)
                {
                    try
                    {
                        tag.Delete();
                    }
                    catch (Exception)
                    {
                        // Das Loeschen ist nur ein Aufraeumversuch
                    }
                }

                // FirstLine cuts the multi-line error text down to one meaningful line for the
                // warning.
                warnings.Add("PLC tag " + memberName + " not found for '" + hmiTag + "' - not bound ("
                    + FirstLine(ex.Message) + ")");
                return false;
            }

            // Successful tags count as Created when they were new in this call and as Updated when
            // an existing tag was retargeted.
            if (wasCreated)
            {
                counts.Created++;
            }
            else
            {
                counts.Updated++;
            }

            return true;
        }

        /// <summary>
        /// Uebernimmt Fehler und Warnungen der TIA-Validierung in die Warnungsliste und
        /// liefert die Zahl der Fehler.
        /// </summary>
        private static int AddValidation(string target,
            IEnumerable<HmiValidationResult> results, List<string> warnings)
        {
            // Results with a property name get it appended in parentheses, e.g. target Widget 'X'
            // and property Width give "Widget 'X' (Width): text"; null error or warning lists
            // count as empty.
            int problems = 0;
            foreach (HmiValidationResult result in results)
            {
                string path = string.IsNullOrEmpty(result.PropertyName)
                    ? ""
                    : " (" + result.PropertyName + ")";
                foreach (string error in result.Errors ?? Enumerable.Empty<string>())
                {
                    warnings.Add(target + path + ": " + error);
                    problems++;
                }
                foreach (string warning in result.Warnings ?? Enumerable.Empty<string>())
                {
                    warnings.Add(target + path + ": " + warning);
                }
            }
            return problems;
        }

        /// <summary>
        /// Connection nach Name, sonst die zum Partner-PLC; ohne beide Angaben muss genau
        /// eine Connection vorhanden sein.
        /// </summary>
        private static HmiConnection ResolveConnection(HmiSoftware hmiSoftware, ImportSettings
            op, out string failure)
        {
            // The connections are materialized once, so the lookups, the available text and the
            // count check all see the same set.
            List<HmiConnection> connections = hmiSoftware.Connections.ToList();
            // available lists each connection as name → partner and is used only in failure texts.
            string available = string.Join(", ", connections.Select(connection => connection.Name
                + " → " + connection.Partner));

            failure = "";
            // A non-blank op.Version names the connection (trimmed, case-insensitive) and takes
            // priority; if it is not found there is no fallback to the partner search.
            if (!string.IsNullOrWhiteSpace(op.Version))
            {
                HmiConnection connection = connections.FirstOrDefault(c => string.Equals(c.Name,
                    op.Version.Trim(), StringComparison.OrdinalIgnoreCase));
                if (connection == null)
                {
                    failure = "HMI connection '" + op.Version + "' not found (connections: "
                        + (available.Length > 0 ? available : "none") + ")";
                }
                return connection;
            }

            // Otherwise a non-blank op.Author names the partner PLC, and the first connection to
            // that partner wins.
            if (!string.IsNullOrWhiteSpace(op.Author))
            {
                HmiConnection connection = connections.FirstOrDefault(c => string.Equals(c.Partner,
                    op.Author.Trim(), StringComparison.OrdinalIgnoreCase));
                if (connection == null)
                {
                    failure = "No HMI connection to PLC '" + op.Author + "' (connections: " + (
                        available.Length > 0 ? available : "none")
                        + ") - create one in Devices & networks > Connections";
                }
                return connection;
            }

            // With neither given, exactly one connection is used; zero or several connections fail
            // with their own text.
            if (connections.Count == 1)
            {
                return connections[0];
            }

            failure = connections.Count == 0
                ? "The HMI has no connection to a PLC - create one in Devices & networks > " +
                "Connections"
                : "The HMI has several connections - choose one: " + available;
            return null;
        }

        /// <summary>
        /// Widget-Datei ins Projekt uebernehmen. Vergleich mit bestehenden Dateien nach Bytes.
        /// </summary>
        private static string CopyWidgetFile(Project project, string sourcePath,
            out string status)
        {
            // The target folder is UserFiles/SVGControls beside the project file; a null directory
            // name yields a path relative to the current directory, and CreateDirectory does
            // nothing if the folder already exists.
            string widgetFilesDir = Path.Combine(project.Path.DirectoryName ?? "", "UserFiles",
                "SVGControls");
            Directory.CreateDirectory(widgetFilesDir);

            string target = Path.Combine(widgetFilesDir, Path.GetFileName(sourcePath));
            // When the source already is the target file, nothing is copied; comparing full paths
            // case-insensitively catches differently written paths to the same file.
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(sourcePath),
                StringComparison.OrdinalIgnoreCase))
            {
                status = "unchanged";
                return target;
            }

            if (File.Exists(target))
            {
                // Both files are read whole and compared byte by byte; identical content skips the
                // copy and reports unchanged.
                if (File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(sourcePath)))
                {
                    status = "unchanged";
                    return target;
                }
                status = "updated";
            }
            else
            {
                status = "copied";
            }

            // Overwriting is needed for the updated case, where an older file with the same name
            // is replaced.
            File.Copy(sourcePath, target, true);
            return target;
        }

        /// <summary>
        /// Sucht die HMI-Software in den Device-Items, auch in verschachtelten.
        /// </summary>
        private static HmiSoftware FindHmiSoftware(Device device)
        {
            // Depth-first over the top-level items in order, returning the first HMI software
            // found.
            foreach (DeviceItem item in device.DeviceItems)
            {
                HmiSoftware software = FindHmiSoftware(item);
                if (software != null)
                {
                    return software;
                }
            }
            return null;
        }

        private static HmiSoftware FindHmiSoftware(DeviceItem item)
        {
            try
            {
                // A missing container or non-HMI software falls through, and an
                // EngineeringException from the service lookup is treated the same way; the search
                // then continues in the children.
                if (item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()
                    ?.Software is HmiSoftware software)
                {
                    return software;
                }
            }
            catch (EngineeringException)
            {
                // Kein Software-Container
            }

            // Children are searched recursively in order, so nested HMI software is found as well.
            foreach (DeviceItem child in item.DeviceItems)
            {
                HmiSoftware software = FindHmiSoftware(child);
                if (software != null)
                {
                    return software;
                }
            }
            return null;
        }

        /// <summary>
        /// Getrimmter Wert oder null, wenn leer.
        /// </summary>
        private static string Str(string value)
        {
            // Whitespace-only values count as empty, so such settings fall back to the defaults
            // used in RunBind.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Erste aussagekraeftige Zeile einer TIA-Fehlermeldung.
        /// </summary>
        private static string FirstLine(string text)
        {
            // Splits on line breaks, strips whitespace and leading dashes, and drops lines
            // starting with "Error when calling"; e.g. "Error when calling X\n- Tag missing"
            // yields "Tag missing", and if nothing is left the whole trimmed text is returned.
            var lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim().TrimStart('-').Trim())
                .Where(line => line.Length > 0 && !line.StartsWith(
                    "Error when calling", StringComparison.Ordinal))
                .ToList();
            return lines.Count > 0 ? lines[0] : text.Trim();
        }

        /// <summary>
        /// Mutable counters passed by reference into every CreateOrUpdateHmiTag call: Created for
        /// new tags, Updated for retargeted ones, Reused for tags left as they were.
        /// </summary>
        private sealed class TagCounts
        {
            public int Created;
            public int Updated;
            public int Reused;
        }
    }
}

/*
 * Writes an exported tree of nodes back onto live engineering objects, one object at a time and
 * recursively. Import reads a node's "rw", "ro" and "comp" sections. It sets changed attributes
 * and texts, descends into nested parts, and reconciles each composition's children by position or
 * by identity. Missing children are created, and extra ones can be deleted. Errors are caught per
 * attribute, part or child and recorded, so one bad value does not stop the run. Counters, the
 * issue list and the loaded language list live on the instance and build up over every Import call
 * on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified.UI.Screens;

namespace HmiExport
{
    /// <summary>Writes an edited export back onto engineering objects: it sets
    /// writable attributes and multilingual texts, matches or creates the
    /// children of compositions and deletes those the file no longer holds,
    /// counting what it did and listing what it could not do.</summary>
    internal sealed class ObjectImporter
    {
        /// <summary>
        /// Set on the first ImportText call from the first multilingual text met, then reused for
        /// every later text on any object; languagesLoaded guards the load so that a null result is
        /// not fetched again.
        /// </summary>
        private List<KeyValuePair<Language, string>> activeLanguages;

        private bool languagesLoaded;

        /// <summary>
        /// The counters below only grow, each through its private setter; they are totals for all
        /// Import calls made on this instance.
        /// </summary>
        private int objectsCreated;

        private int attributesWritten;

        private int attributesUnchanged;

        /// <summary>
        /// Counts trailing children removed from positional compositions, which happens whether or
        /// not deletion of missing children was requested.
        /// </summary>
        private int defaultChildrenDeleted;

        /// <summary>
        /// Counts unmatched children removed from identity-matched compositions, only when
        /// deleteMissing is set.
        /// </summary>
        private int childrenDeleted;

        /// <summary>
        /// Counts only entries added through AddFailure; entries from AddIssue go into the list
        /// without being counted here, so the list can be longer than this number.
        /// </summary>
        private int issueCount;

        private readonly List<ObjectImporter.ImportIssue> issues = new List<ObjectImporter.ImportIssue>();

        /// <summary>
        /// Built once, on the first CreateChild call, as a map from full type name to every
        /// exported type of the two assemblies; Distinct scans a shared assembly only once, and a
        /// repeated name keeps the last type seen.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Type>> knownTypes = new Lazy<Dictionary<string, Type>>(delegate()
        {
            Dictionary<string, Type> result;
            result = new Dictionary<string, Type>(StringComparer.Ordinal);
            foreach (Assembly assembly in new Assembly[]
            {
                typeof(HmiScreen).Assembly,
                typeof(MultilingualText).Assembly
            }.Distinct<Assembly>())
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.FullName != null)
                    {
                        result[type.FullName] = type;
                    }
                }
            }
            return result;
        });

        /// <summary>Attributes written before all others; the current values
        /// are read again once any of them was written.</summary>
        private static readonly string[] writtenFirst = new string[]
        {
            "ContainedType",
            "Connection",
            "PlcTag",
            "DataType"
        };

        /// <summary>Compositions whose children are never deleted for being
        /// absent from the file.</summary>
        private static readonly string[] keepChildren = new string[]
        {
            "Interface"
        };

        internal int GetObjectsCreated()
        {
            return this.objectsCreated;
        }

        private void SetObjectsCreated(int value)
        {
            this.objectsCreated = value;
        }

        internal int GetAttributesWritten()
        {
            return this.attributesWritten;
        }

        private void SetAttributesWritten(int value)
        {
            this.attributesWritten = value;
        }

        internal int GetAttributesUnchanged()
        {
            return this.attributesUnchanged;
        }

        private void SetAttributesUnchanged(int value)
        {
            this.attributesUnchanged = value;
        }

        internal int GetDefaultChildrenDeleted()
        {
            return this.defaultChildrenDeleted;
        }

        private void SetDefaultChildrenDeleted(int value)
        {
            this.defaultChildrenDeleted = value;
        }

        internal int GetChildrenDeleted()
        {
            return this.childrenDeleted;
        }

        private void SetChildrenDeleted(int value)
        {
            this.childrenDeleted = value;
        }

        internal int GetIssueCount()
        {
            return this.issueCount;
        }

        private void SetIssueCount(int value)
        {
            this.issueCount = value;
        }

        /// <summary>
        /// Returns the field itself, so the caller sees issues added later and any change it makes
        /// affects this importer.
        /// </summary>
        internal List<ObjectImporter.ImportIssue> GetIssues()
        {
            return this.issues;
        }

        /// <summary>
        /// Applies one node to target in a fixed order: priority attributes, other writable
        /// attributes and parts, read-only parts and texts, compositions, then geometry again if
        /// points were imported. skip filters only the "rw" section. Part paths append ".name" and
        /// child paths append "/name[i]"; deleteMissing is handed to matched children but not to
        /// newly created ones.
        /// </summary>
        internal void Import(IEngineeringObject target, IDictionary<string, object> node, string path, ISet<string> skip, bool deleteMissing = false)
        {
            Dictionary<string, EngineeringAttributeInfo> infos;
            try
            {
                // Grouping keeps the first info when a name is reported twice; ToDictionary would
                // throw on the duplicate otherwise.
                infos = target.GetAttributeInfos().GroupBy((EngineeringAttributeInfo info) => info.Name).ToDictionary((IGrouping<string, EngineeringAttributeInfo> group) => group.Key, (IGrouping<string, EngineeringAttributeInfo> group) => group.First<EngineeringAttributeInfo>(), StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                this.AddFailure(path, "attributes", ex.Message);
                // With an empty map every later WriteAttribute reports "no such attribute", and
                // GetMember looks up CLR properties for every name.
                infos = new Dictionary<string, EngineeringAttributeInfo>(StringComparer.Ordinal);
            }
            // Snapshot used to detect values that already equal the file, so that they are counted
            // as unchanged instead of written.
            Dictionary<string, object> current = ObjectImporter.ReadCurrentAttributes(target);
            IDictionary<string, object> writable = ScreenFile.GetChildNode(node, "rw");
            IDictionary<string, object> readOnly = ScreenFile.GetChildNode(node, "ro");
            bool wroteFirst = false;
            // Walks writtenFirst in array order, so for example "Connection" is written before
            // "PlcTag" when both appear in the section.
            foreach (string name in ObjectImporter.writtenFirst)
            {
                object value;
                if (writable != null && writable.TryGetValue(name, out value) && (skip == null || !skip.Contains(name)))
                {
                    this.WriteAttribute(target, infos, current, name, value, path);
                    wroteFirst = true;
                }
            }
            if (wroteFirst)
            {
                // Writing any of these can change other attribute values, so the later comparisons
                // must use a fresh snapshot.
                current = ObjectImporter.ReadCurrentAttributes(target);
            }
            if (writable != null)
            {
                using (IEnumerator<KeyValuePair<string, object>> enumerator = writable.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, object> pair = enumerator.Current;
                        // Priority names are left out here because they were handled above.
                        if (!ObjectImporter.writtenFirst.Contains(pair.Key) && (skip == null || !skip.Contains(pair.Key)))
                        {
                            // A typed node is a nested object, not a value, so it is imported
                            // recursively as a part instead of being set.
                            if (ScreenFile.IsTypedNode(pair.Value))
                            {
                                this.ImportPart(target, pair.Key, (IDictionary<string, object>)pair.Value, path, infos, deleteMissing);
                            }
                            else
                            {
                                this.WriteAttribute(target, infos, current, pair.Key, pair.Value, path);
                            }
                        }
                    }
                }
            }
            // Plain read-only values are ignored because they cannot be set; only nested parts and
            // multilingual texts are reached, since their inner items stay writable.
            if (readOnly != null)
            {
                using (IEnumerator<KeyValuePair<string, object>> enumerator = readOnly.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, object> pair = enumerator.Current;
                        if (ScreenFile.IsTypedNode(pair.Value))
                        {
                            this.ImportPart(target, pair.Key, (IDictionary<string, object>)pair.Value, path, infos, deleteMissing);
                        }
                        else if (ScreenFile.IsMultiLanguageNode(pair.Value))
                        {
                            this.ImportText(target, pair.Key, (IDictionary<string, object>)pair.Value, path, infos);
                        }
                    }
                }
            }
            IDictionary<string, object> compositions = ScreenFile.GetChildNode(node, "comp");
            if (compositions == null)
            {
                // Returning here also skips the geometry pass below, which needs a "comp" section
                // holding "Points".
                return;
            }
            foreach (KeyValuePair<string, object> composition in compositions)
            {
                this.ImportComposition(target, composition.Key, composition.Value as IEnumerable, path, deleteMissing);
            }
            // Importing the points can move or resize the object, so Left, Top, Width and Height
            // from the file are applied again against a fresh snapshot. Each such attribute is
            // counted a second time, as written or unchanged, and skip is not consulted here.
            if (writable != null && compositions.ContainsKey("Points"))
            {
                Dictionary<string, object> refreshed = ObjectImporter.ReadCurrentAttributes(target);
                foreach (string name in new string[]
                {
                    "Left",
                    "Top",
                    "Width",
                    "Height"
                })
                {
                    object value;
                    if (writable.TryGetValue(name, out value))
                    {
                        this.WriteAttribute(target, infos, refreshed, name, value, path);
                    }
                }
            }
        }

        /// <summary>
        /// An empty map is returned for flagged types without reading them. If reading throws
        /// partway through, the values read so far are kept. Any name missing from the result makes
        /// WriteAttribute fetch that value on its own.
        /// </summary>
        private static Dictionary<string, object> ReadCurrentAttributes(IEngineeringObject target)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            if (OpennessDefects.IsDefectiveBlockType(target.GetType().Name))
            {
                return result;
            }
            try
            {
                foreach (KeyValuePair<string, object> pair in target.GetAttributes(AttributeAccessOptions.All))
                {
                    result[pair.Key] = pair.Value;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Recurses only when the member is an engineering object, with no skip set and the same
        /// deleteMissing. Any other value, or no value at all, is logged as an issue rather than a
        /// failure, so issueCount does not change.
        /// </summary>
        private void ImportPart(IEngineeringObject target, string name, IDictionary<string, object> node, string path, Dictionary<string, EngineeringAttributeInfo> infos, bool deleteMissing)
        {
            object member;
            try
            {
                member = ObjectImporter.GetMember(target, name, infos);
            }
            catch (Exception ex)
            {
                this.AddFailure(path + "." + name, "part", ex.Message);
                return;
            }
            IEngineeringObject engineeringObject = member as IEngineeringObject;
            if (engineeringObject != null)
            {
                this.Import(engineeringObject, node, path + "." + name, null, deleteMissing);
                return;
            }
            this.AddIssue(path + "." + name, "part", (member == null) ? "the target has no such part" : ("the target value is " + member.GetType().Name));
        }

        /// <summary>
        /// For a name that is not an engineering attribute, a readable CLR property is tried first.
        /// Otherwise GetAttribute is tried, and the property lookup is the fallback if that call
        /// throws.
        /// </summary>
        private static object GetMember(IEngineeringObject target, string name, Dictionary<string, EngineeringAttributeInfo> infos)
        {
            PropertyInfo propertyInfo = infos.ContainsKey(name) ? null : EngineeringObjectReader.GetReadableProperties(target.GetType()).FirstOrDefault((PropertyInfo property) => property.Name == name);
            if (propertyInfo != null)
            {
                return propertyInfo.GetValue(target);
            }
            try
            {
                return target.GetAttribute(name);
            }
            catch (Exception)
            {
                propertyInfo = EngineeringObjectReader.GetReadableProperties(target.GetType()).FirstOrDefault((PropertyInfo property) => property.Name == name);
                if (propertyInfo == null)
                {
                    // Rethrows the original GetAttribute exception, with its stack, when no
                    // property of that name exists either.
                    throw;
                }
                return propertyInfo.GetValue(target);
            }
        }

        /// <summary>
        /// Updates each language item whose wrapped file text differs from the current text.
        /// Languages missing from the file, non-string values and equal texts are counted as
        /// unchanged. Any exception becomes one failure for the whole text.
        /// </summary>
        private void ImportText(IEngineeringObject target, string name, IDictionary<string, object> textNode, string path, Dictionary<string, EngineeringAttributeInfo> infos)
        {
            try
            {
                IDictionary<string, object> texts = textNode["$mlt"] as IDictionary<string, object>;
                if (texts == null)
                {
                    return;
                }
                MultilingualText multilingualText = ObjectImporter.GetMember(target, name, infos) as MultilingualText;
                if (multilingualText == null)
                {
                    this.AddIssue(path + "." + name, "text", "not a multilingual text on the target");
                    return;
                }
                // The active languages come from whichever text is imported first, and that list
                // then serves all later texts.
                if (!this.languagesLoaded)
                {
                    this.languagesLoaded = true;
                    this.activeLanguages = MultilingualTextHelper.GetActiveLanguages(multilingualText);
                }
                // Each pair holds a language key from the file and a value pairing the current
                // text with its item; that current text is compared with the wrapped file text.
                using (IEnumerator<KeyValuePair<string, KeyValuePair<string, MultilingualTextItem>>> enumerator = MultilingualTextHelper.CreateTextEnumerable(multilingualText, this.activeLanguages).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, KeyValuePair<string, MultilingualTextItem>> pair = enumerator.Current;
                        object value;
                        if (texts.TryGetValue(pair.Key, out value))
                        {
                            string text = value as string;
                            if (text != null)
                            {
                                string html = ScreenFile.WrapAsHtmlBody(text);
                                // For example, if the file holds "Start" and the item already
                                // holds the same text after WrapAsHtmlBody, nothing is written and
                                // the unchanged count rises.
                                if (html != pair.Value.Key)
                                {
                                    pair.Value.Value.Text = html;
                                    this.SetAttributesWritten(this.GetAttributesWritten() + 1);
                                    // Skips the unchanged increment below, so each language item
                                    // is counted exactly once.
                                    continue;
                                }
                            }
                        }
                        this.SetAttributesUnchanged(this.GetAttributesUnchanged() + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                this.AddFailure(path + "." + name, "text", ex.Message);
            }
        }

        /// <summary>
        /// Checks are ordered from cheapest to costliest: text nodes, flagged properties, unknown
        /// names, non-writable access, contract placeholders, equality with the current value,
        /// conversion, and finally the write itself.
        /// </summary>
        private void WriteAttribute(IEngineeringObject target, Dictionary<string, EngineeringAttributeInfo> infos, Dictionary<string, object> current, string name, object json, string path)
        {
            if (ScreenFile.IsMultiLanguageNode(json))
            {
                this.ImportText(target, name, (IDictionary<string, object>)json, path, infos);
                return;
            }
            if (OpennessDefects.IsSkippedProperty(target.GetType().Name, name))
            {
                this.AddIssue(path + "." + name, name, "not written - TIA Portal V21 closes itself when Openness reads this value (a TIA Portal defect)");
                return;
            }
            EngineeringAttributeInfo engineeringAttributeInfo;
            if (!infos.TryGetValue(name, out engineeringAttributeInfo))
            {
                this.AddIssue(path + "." + name, name, "the target has no such attribute");
                return;
            }
            // Read-only attributes are passed over silently and are counted neither as written nor
            // as unchanged.
            if (engineeringAttributeInfo.AccessMode != EngineeringAttributeAccessMode.ReadWrite && engineeringAttributeInfo.AccessMode != EngineeringAttributeAccessMode.Write)
            {
                return;
            }
            IDictionary<string, object> node = json as IDictionary<string, object>;
            object clrType;
            // A node whose "$clr" type lies in the contract namespace stands for an object that
            // cannot be rebuilt from the file, so it is counted as unchanged and never written.
            if (node != null && node.TryGetValue("$clr", out clrType) && (Convert.ToString(clrType, CultureInfo.InvariantCulture) ?? "").StartsWith("Siemens.Engineering.Contract", StringComparison.Ordinal))
            {
                this.SetAttributesUnchanged(this.GetAttributesUnchanged() + 1);
                return;
            }
            object currentValue;
            // The snapshot is bypassed when it lacks the name or holds a contract object; the
            // value is then read directly, and a read failure leaves it null, which usually fails
            // the equality test below.
            if (!current.TryGetValue(name, out currentValue) || EngineeringObjectReader.IsEngineeringContract(currentValue))
            {
                try
                {
                    currentValue = target.GetAttribute(name);
                }
                catch (Exception)
                {
                    currentValue = null;
                }
            }
            object plainValue;
            if (ScreenFile.ToPlainValueDeep(currentValue, out plainValue) && ScreenFile.JsonValuesEqual(plainValue, json))
            {
                this.SetAttributesUnchanged(this.GetAttributesUnchanged() + 1);
                return;
            }
            object converted;
            try
            {
                // A conversion failure is logged as an issue rather than a failure, so it does not
                // raise issueCount.
                converted = ScreenFile.ConvertToType(json, ObjectImporter.GetTargetType(target.GetType(), name, currentValue));
            }
            catch (Exception ex)
            {
                this.AddIssue(path + "." + name, name, 
                    "cannot convert " + ObjectImporter.Shorten(json) + ": "
                    + ex.Message);
                return;
            }
            try
            {
                target.SetAttribute(name, converted);
                this.SetAttributesWritten(this.GetAttributesWritten() + 1);
            }
            catch (Exception ex2)
            {
                // A write can throw even though the attribute ends up holding the file's value;
                // rereading it and comparing turns that case into "unchanged" instead of a
                // failure.
                object valueAfterFailure;
                try
                {
                    valueAfterFailure = target.GetAttribute(name);
                }
                catch (Exception)
                {
                    valueAfterFailure = null;
                }
                object plainValueAfterFailure;
                if (ScreenFile.ToPlainValueDeep(valueAfterFailure, out plainValueAfterFailure) && ScreenFile.JsonValuesEqual(plainValueAfterFailure, json))
                {
                    this.SetAttributesUnchanged(this.GetAttributesUnchanged() + 1);
                    return;
                }
                this.AddFailure(path + "." + name, name, 
                    ex2.Message + " (value " + ObjectImporter.Shorten(json) + ")");
            }
        }

        /// <summary>
        /// The runtime type of a current plain value wins, so a current Int32 5 converts the file
        /// value to Int32. Otherwise the declared CLR property type is used unless it is object.
        /// Null leaves the choice of type to ConvertToType.
        /// </summary>
        private static Type GetTargetType(Type ownerType, string name, object now)
        {
            if (now != null && !(now is IEngineeringObject) && !EngineeringObjectReader.IsEngineeringContract(now))
            {
                return now.GetType();
            }
            PropertyInfo property = ownerType.GetProperty(name);
            if (!(property == null) && !(property.PropertyType == typeof(object)))
            {
                return property.PropertyType;
            }
            return null;
        }

        /// <summary>
        /// Matches file nodes to existing children, imports into matches, creates the rest and then
        /// deletes extras. Nodes are all untyped means positional mode; otherwise children are
        /// matched by identity.
        /// </summary>
        private void ImportComposition(IEngineeringObject target, string name, IEnumerable children, string path, bool deleteMissing)
        {
            if (children == null)
            {
                return;
            }
            IEngineeringComposition engineeringComposition;
            try
            {
                engineeringComposition = (target.GetComposition(name) as IEngineeringComposition);
            }
            catch (Exception ex)
            {
                this.AddFailure(path + "/" + name, "composition", ex.Message);
                return;
            }
            if (engineeringComposition == null)
            {
                this.AddIssue(path + "/" + name, "composition", "not a composition on the target");
                return;
            }
            IList<EngineeringCreationInfo> creation;
            try
            {
                creation = engineeringComposition.GetCreationInfos();
            }
            catch (Exception)
            {
                // Without creation infos, CreateChild passes only a Name parameter.
                creation = null;
            }
            List<IEngineeringObject> existing = new List<IEngineeringObject>();
            foreach (object item in (IEnumerable)engineeringComposition)
            {
                IEngineeringObject engineeringObject = item as IEngineeringObject;
                if (engineeringObject != null)
                {
                    existing.Add(engineeringObject);
                }
            }
            // Entries that are not dictionaries are dropped, so the index i in child paths counts
            // only dictionary nodes.
            List<IDictionary<string, object>> nodes = children.Cast<object>().OfType<IDictionary<string, object>>().ToList<IDictionary<string, object>>();
            // An empty node list is not positional, so with deleteMissing an empty array removes
            // every existing child, unless the composition is listed in keepChildren.
            bool positional = nodes.Count > 0 && nodes.All((IDictionary<string, object> child) => !ScreenFile.IsTypedNode(child));
            ObjectImporter.ChildMatcher matcher = new ObjectImporter.ChildMatcher(existing);
            List<IEngineeringObject> matched = new List<IEngineeringObject>();
            for (int i = 0; i < nodes.Count; i++)
            {
                IDictionary<string, object> node = nodes[i];
                string childPath = string.Format("{0}/{1}[{2}]", path, name, i);
                IEngineeringObject found;
                if (positional)
                {
                    // Node i goes to existing child i; nodes beyond the existing count are
                    // created.
                    found = ((i < existing.Count) ? existing[i] : null);
                }
                else
                {
                    found = ((existing.Count > 0) ? matcher.Find(node) : null);
                }
                if (found != null)
                {
                    matched.Add(found);
                    this.Import(found, node, childPath, null, deleteMissing);
                }
                else
                {
                    found = this.CreateChild(engineeringComposition, creation, node, childPath);
                    if (found != null)
                    {
                        // Created children get deleteMissing false, so identity-matched deletion
                        // never prunes their default children; positional trimming still applies
                        // to them.
                        this.Import(found, node, childPath, null, false);
                    }
                }
            }
            // Walks backward, and compares by reference, so every existing child that no node
            // matched is deleted once; its index in the issue path refers to the existing list.
            if (deleteMissing && !positional && !ObjectImporter.keepChildren.Contains(name))
            {
                for (int j = existing.Count - 1; j >= 0; j--)
                {
                    IEngineeringObject candidate = existing[j];
                    if (!matched.Any((IEngineeringObject match) => match == candidate))
                    {
                        try
                        {
                            existing[j].Invoke("Delete", Enumerable.Empty<KeyValuePair<Type, object>>());
                            this.SetChildrenDeleted(this.GetChildrenDeleted() + 1);
                        }
                        catch (Exception ex2)
                        {
                            this.AddFailure(string.Format("{0}/{1}[{2}]", path, name, j), "delete (not in the file)", ex2.Message);
                        }
                    }
                }
            }
            // Trims trailing defaults whatever deleteMissing says: with 3 existing children and 2
            // nodes, only index 2 is deleted.
            if (positional)
            {
                for (int k = existing.Count - 1; k >= nodes.Count; k--)
                {
                    try
                    {
                        existing[k].Invoke("Delete", Enumerable.Empty<KeyValuePair<Type, object>>());
                        this.SetDefaultChildrenDeleted(this.GetDefaultChildrenDeleted() + 1);
                    }
                    catch (Exception ex3)
                    {
                        this.AddFailure(string.Format("{0}/{1}[{2}]", path, name, k), "delete default child", ex3.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the node's type name and picks a creation info, first for the exact type and
        /// then for an assignable base type. It fills the parameters from same-named node
        /// properties and creates the object; the caller then imports the remaining values.
        /// </summary>
        private IEngineeringObject CreateChild(IEngineeringComposition composition, IList<EngineeringCreationInfo> creation, IDictionary<string, object> child, string path)
        {
            string typeName = ScreenFile.GetTypeName(child) ?? "";
            Type type;
            if (!ObjectImporter.knownTypes.Value.TryGetValue(typeName, out type))
            {
                this.AddIssue(path, "type", "unknown type " + typeName);
                return null;
            }
            EngineeringCreationInfo engineeringCreationInfo = ((creation != null) ? creation.FirstOrDefault((EngineeringCreationInfo info) => info.Type == type) : null) ?? ((creation != null) ? creation.FirstOrDefault((EngineeringCreationInfo info) => info.Type.IsAssignableFrom(type)) : null);
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            try
            {
                if (engineeringCreationInfo != null)
                {
                    using (IEnumerator<EngineeringCreationParameterInfo> enumerator = engineeringCreationInfo.ParameterInfos.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            EngineeringCreationParameterInfo engineeringCreationParameterInfo = enumerator.Current;
                            object value = ScreenFile.GetProperty(child, engineeringCreationParameterInfo.Name);
                            // A missing or nested-object value counts as absent: optional
                            // parameters are left out, while a missing mandatory one stops
                            // creation with an issue.
                            if (value == null || value is IDictionary<string, object>)
                            {
                                if (!engineeringCreationParameterInfo.IsMandatory)
                                {
                                    continue;
                                }
                                this.AddIssue(path, "create " + type.Name, "no value for the mandatory parameter " + engineeringCreationParameterInfo.Name);
                                return null;
                            }
                            else
                            {
                                // Values are converted to the declared property type of the new
                                // type, and a conversion that yields null is left out of the
                                // parameters.
                                object converted = ScreenFile.ConvertToType(value, ObjectImporter.GetTargetType(type, engineeringCreationParameterInfo.Name, null));
                                if (converted != null)
                                {
                                    parameters.Add(new KeyValuePair<string, object>(engineeringCreationParameterInfo.Name, converted));
                                }
                            }
                        }
                    }
                }
                else
                {
                    string name = ScreenFile.GetProperty(child, "Name") as string;
                    if (name != null)
                    {
                        parameters.Add(new KeyValuePair<string, object>("Name", name));
                    }
                }
                IEngineeringObject engineeringObject = composition.Create(type, parameters);
                this.SetObjectsCreated(this.GetObjectsCreated() + 1);
                return engineeringObject;
            }
            catch (Exception ex)
            {
                // The failure message lists the expected parameters, with mandatory ones marked
                // "!", for example " (expects Name!, Type)".
                string expected = (engineeringCreationInfo == null) ? " (no creation info for this type)" : (" (expects " + string.Join(", ", engineeringCreationInfo.ParameterInfos.Select((EngineeringCreationParameterInfo parameter) => parameter.Name + (parameter.IsMandatory ? "!" : ""))) + ")");
                this.AddFailure(path, "create " + type.Name, ex.Message + expected);
            }
            return null;
        }

        /// <summary>
        /// Records an entry without raising issueCount; AddFailure is used where the count must
        /// rise too.
        /// </summary>
        private void AddIssue(string path, string kind, string message)
        {
            this.GetIssues().Add(new ObjectImporter.ImportIssue(path, kind, message));
        }

        private void AddFailure(string path, string kind, string message)
        {
            this.SetIssueCount(this.GetIssueCount() + 1);
            this.AddIssue(path, kind, message);
        }

        /// <summary>
        /// Keeps messages bounded: a 75-character value becomes its first 60 characters plus "...",
        /// 63 in all.
        /// </summary>
        private static string Shorten(object json)
        {
            string text = Convert.ToString(json, CultureInfo.InvariantCulture) ?? "null";
            if (text.Length <= 60)
            {
                return text;
            }
            return text.Substring(0, 60) + "...";
        }

        /// <summary>
        /// One recorded entry. kind holds an attribute name for attribute problems and a category
        /// such as "part" or "composition" otherwise.
        /// </summary>
        internal sealed class ImportIssue
        {
            private readonly string path;

            private readonly string kind;

            private readonly string message;

            internal ImportIssue(string path, string kind, string message)
            {
                this.path = path;
                this.kind = kind;
                this.message = message;
            }

            internal string GetPath()
            {
                return this.path;
            }

            internal string GetKind()
            {
                return this.kind;
            }

            internal string GetMessage()
            {
                return this.message;
            }
        }

        /// <summary>Finds the existing child whose identity attributes all
        /// match the values of a node.</summary>
        private sealed class ChildMatcher
        {
            /// <summary>
            /// The same list instance as the composition's existing children; the indexes are built
            /// from it lazily, one per attribute name.
            /// </summary>
            private readonly List<IEngineeringObject> children;
            private readonly Dictionary<string, Dictionary<string, IEngineeringObject>> indexes = new Dictionary<string, Dictionary<string, IEngineeringObject>>(StringComparer.Ordinal);

            internal ChildMatcher(List<IEngineeringObject> children)
            {
                this.children = children;
            }

            /// <summary>
            /// Uses every identity key the node has a non-null value for. The first key picks a
            /// candidate, and each further key must resolve to that same object. If a name leads to
            /// child A but another key leads to B, the result is null and a new child is created.
            /// </summary>
            internal IEngineeringObject Find(IDictionary<string, object> child)
            {
                List<string> keys = (from identityKey in ScreenFile.ItemIdentityKeys
                where ScreenFile.GetProperty(child, identityKey) != null
                select identityKey).ToList<string>();
                if (keys.Count == 0)
                {
                    // A node with no identity values never matches, so it always leads to
                    // creation.
                    return null;
                }
                IEngineeringObject engineeringObject;
                if (!this.GetIndex(keys[0]).TryGetValue(ChildMatcher.ToKey(ScreenFile.GetProperty(child, keys[0])), out engineeringObject))
                {
                    return null;
                }
                using (IEnumerator<string> enumerator = keys.Skip(1).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        string key = enumerator.Current;
                        IEngineeringObject other;
                        if (!this.GetIndex(key).TryGetValue(ChildMatcher.ToKey(ScreenFile.GetProperty(child, key)), out other) || other != engineeringObject)
                        {
                            return null;
                        }
                    }
                }
                return engineeringObject;
            }

            /// <summary>
            /// Each index is built once per attribute and cached. Children whose read throws are
            /// left out, and when values repeat the first child wins, so later children with that
            /// value can never be found.
            /// </summary>
            private Dictionary<string, IEngineeringObject> GetIndex(string attributeName)
            {
                Dictionary<string, IEngineeringObject> index;
                if (this.indexes.TryGetValue(attributeName, out index))
                {
                    return index;
                }
                index = new Dictionary<string, IEngineeringObject>(StringComparer.Ordinal);
                foreach (IEngineeringObject engineeringObject in this.children)
                {
                    object value;
                    try
                    {
                        value = engineeringObject.GetAttribute(attributeName);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    string key = ChildMatcher.ToKey(value);
                    if (!index.ContainsKey(key))
                    {
                        index[key] = engineeringObject;
                    }
                }
                this.indexes[attributeName] = index;
                return index;
            }

            /// <summary>
            /// Keys compare as invariant text, so the integer 1 and the string "1" produce the same
            /// key.
            /// </summary>
            private static string ToKey(object value)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
        }
    }
}

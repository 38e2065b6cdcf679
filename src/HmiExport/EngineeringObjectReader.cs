/*
 * Reads a TIA Portal Openness object tree into nested string-keyed dictionaries, with counters and
 * diagnostics describing how the read went. ReadObject builds one node per engineering object. It
 * collects attributes into "rw" and "ro" maps, either through a cached per-type batch plan or
 * through the classic attribute calls, then adds reflected properties that are still missing, then
 * recurses into compositions under "comp". ConvertValue turns each value into plain data, text
 * maps, nested nodes or lists. Non-fatal failures become capped diagnostics, and fatal ones are
 * rethrown through RethrowIfFatal. CollectScreenItemBounds is a separate static helper that works
 * out item rectangles on a screen.
 */
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.Screens;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace HmiExport {
	internal sealed class EngineeringObjectReader {
		/// <summary>
		/// The root has depth 0. A node at depth 13 still reads its own attributes, but none of its
		/// compositions or object-valued attributes.
		/// </summary>
		private const int MaxNestingDepth = 12;

		/// <summary>
		/// Shared by all instances and guarded by a lock in GetReadableProperties.
		/// </summary>
		private static readonly Dictionary<Type, PropertyInfo[]> PropertyCache = new Dictionary<Type, PropertyInfo[]>();

		/// <summary>
		/// Per instance and unlocked. A cached null means the type always takes the classic
		/// attribute path.
		/// </summary>
		private readonly Dictionary<Type, ReadPlan> readPlans = new Dictionary<Type, ReadPlan>();

		/// <summary>
		/// Resolved once, from the first MultilingualText converted, and reused for every later
		/// text, even if the lookup returned null.
		/// </summary>
		private List<KeyValuePair<Language, string>> activeLanguages;

		private bool activeLanguagesResolved;

		public EngineeringObjectReader() {
		}

		/// <summary>
		/// Composition names listed here are skipped on every object, with names compared
		/// ordinally.
		/// </summary>
		internal ISet<string> SkippedCompositions { get; } = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>
		/// The batch read plan is only considered when this is true.
		/// </summary>
		internal bool UseAttributeInfos { get; set; }

		internal int VisitedNodeCount { get; private set; }

		/// <summary>
		/// Incremented once for each value stored, whichever path read it.
		/// </summary>
		internal int AttributeReadCount { get; private set; }

		/// <summary>
		/// Counts values that first arrived as contract placeholders and had to be read again.
		/// </summary>
		internal int FallbackReadCount { get; private set; }

		/// <summary>
		/// Counts values that were still placeholders after being read again.
		/// </summary>
		internal int FailedReadCount { get; private set; }

		/// <summary>
		/// Filled through AddDiagnostic, which drops every message after the first 200.
		/// </summary>
		internal List<string> Diagnostics { get; } = new List<string>();

		internal Dictionary<string, object> ReadObject(IEngineeringObject engineeringObject, string path) {
			return this.ReadObject(engineeringObject, path, 0, null);
		}

		/// <summary>
		/// ownerType is non-null only when the object was reached as an attribute value, so the
		/// skip list can depend on the owning type. Composition children pass null.
		/// </summary>
		private Dictionary<string, object> ReadObject(IEngineeringObject engineeringObject, string path, int depth, string ownerType) {
			VisitedNodeCount++;
			string typeName = engineeringObject.GetType().FullName ?? engineeringObject.GetType().Name;
			Dictionary<string, object> dictionary = ScreenFile.CreateTypedNode(typeName);
			SortedDictionary<string, object> writable = new SortedDictionary<string, object>(StringComparer.Ordinal);
			SortedDictionary<string, object> readOnly = new SortedDictionary<string, object>(StringComparer.Ordinal);
			// A non-empty skip list disables both the batch plan and the bulk GetAttributes path,
			// forcing per-attribute reads that can honour it.
			IReadOnlyDictionary<string, string> notRead = OpennessDefects.GetSkippedProperties(engineeringObject.GetType().Name, ownerType);
			ReadPlan plan = ((this.UseAttributeInfos && notRead.Count == 0) ? this.GetReadPlan(engineeringObject, path) : null);
			IEnumerable<string> compositionNames;
			if (plan != null) {
				compositionNames = plan.CompositionNames;
			} else {
				IList<EngineeringCompositionInfo> compositionInfos = null;
				try {
					compositionInfos = engineeringObject.GetCompositionInfos();
				} catch (Exception exception) {
					RethrowIfFatal(exception, path, engineeringObject);
					this.AddDiagnostic(path + ": compositions: " + exception.Message);
				}
				// If GetCompositionInfos failed, the empty list means no compositions are read for
				// this object.
				compositionNames = (from compInfo in compositionInfos ?? new List<EngineeringCompositionInfo>()
					select compInfo.Name).ToList();
			}
			// When the plan read returns false, the maps are still empty, so the classic read
			// starts clean.
			if (plan == null || !this.ReadWithPlan(engineeringObject, plan, writable, readOnly, path, depth)) {
				this.ReadAttributes(engineeringObject, writable, readOnly, path, depth, notRead);
			}
			// Runs after the attribute reads so that values already read from attributes are not
			// overwritten by reflection.
			this.ReadPropertyValues(engineeringObject, writable, readOnly, path, depth);
			dictionary["rw"] = new Dictionary<string, object>(writable, StringComparer.Ordinal);
			// "rw" is always present, even when empty, while "ro" is added only when something was
			// read.
			if (readOnly.Count > 0) {
				dictionary["ro"] = new Dictionary<string, object>(readOnly, StringComparer.Ordinal);
			}
			Dictionary<string, object> compositions = new Dictionary<string, object>(StringComparer.Ordinal);
			PropertyInfo[] properties = GetReadableProperties(engineeringObject.GetType());
			foreach (string comp in compositionNames) {
				// The check sits inside the loop, so an over-deep object records one diagnostic
				// and reads no compositions.
				if (depth > MaxNestingDepth) {
					this.AddDiagnostic(string.Format("{0}: nesting deeper than {1} levels - not read", path, MaxNestingDepth));
					break;
				}
				// Compositions exposed as readable properties were already handled by
				// ReadPropertyValues.
				if (properties.Any((PropertyInfo p) => p.Name == comp) || this.SkippedCompositions.Contains(comp)) {
					continue;
				}
				IEnumerable enumerable;
				try {
					// A null or non-enumerable result is left out without a diagnostic.
					enumerable = engineeringObject.GetComposition(comp) as IEnumerable;
				} catch (Exception exception) {
					RethrowIfFatal(exception, path, engineeringObject);
					this.AddDiagnostic(path + "/" + comp + ": " + exception.Message);
					continue;
				}
				if (enumerable != null) {
					List<object> list = new List<object>();
					// The index counts every item, including ones that are not engineering
					// objects. For items [obj, x, obj] the paths are [0] and [2], while the list
					// holds two entries.
					int index = 0;
					foreach (object item in enumerable) {
						if (item is IEngineeringObject child) {
							list.Add(this.ReadObject(child, string.Format("{0}/{1}[{2}]", path, comp, index), depth + 1, null));
						}
						index++;
					}
					compositions[comp] = list;
				}
			}
			if (compositions.Count > 0) {
				dictionary["comp"] = compositions;
			}
			return dictionary;
		}

		/// <summary>
		/// When there is no skip list, it reads read-write and read-only attributes in two bulk
		/// calls. If either call fails, or a skip list exists, it falls back to listing attribute
		/// infos and reading each one separately.
		/// </summary>
		private void ReadAttributes(IEngineeringObject engineeringObject, IDictionary<string, object> writable, IDictionary<string, object> readOnly, string path, int depth, IReadOnlyDictionary<string, string> notRead) {
			string typeName = engineeringObject.GetType().Name;
			if (notRead.Count == 0) {
				List<KeyValuePair<string, object>> readWriteAttributes = null;
				List<KeyValuePair<string, object>> readOnlyAttributes = null;
				try {
					readWriteAttributes = engineeringObject.GetAttributes(AttributeAccessOptions.ReadWrite).ToList();
					readOnlyAttributes = engineeringObject.GetAttributes(AttributeAccessOptions.ReadOnly).ToList();
				} catch (Exception exception) {
					RethrowIfFatal(exception, path, engineeringObject);
					readOnlyAttributes = null;
					readWriteAttributes = null;
				}
				if (readWriteAttributes != null && readOnlyAttributes != null) {
					this.ReadAttributePairs(engineeringObject, readWriteAttributes, writable, path, depth);
					this.ReadAttributePairs(engineeringObject, readOnlyAttributes, readOnly, path, depth);
					return;
				}
			}
			IList<EngineeringAttributeInfo> attributeInfos;
			try {
				attributeInfos = engineeringObject.GetAttributeInfos();
			} catch (Exception exception) {
				RethrowIfFatal(exception, path, engineeringObject);
				this.AddDiagnostic(path + ": attribute list: " + exception.Message);
				return;
			}
			foreach (EngineeringAttributeInfo item in attributeInfos) {
				// Parent is excluded here, as it is in the plan, the pair reads and the reflected
				// properties.
				if (item.Name == "Parent") {
					continue;
				}
				// A skipped attribute with a null reason is dropped silently; any other reason is
				// recorded.
				if (notRead.TryGetValue(item.Name, out var reason)) {
					if (reason != null) {
						this.AddDiagnostic(path + "." + item.Name + ": " + reason);
					}
					continue;
				}
				// Any access mode other than ReadWrite or Read yields null, and that attribute is
				// dropped.
				IDictionary<string, object> dictionary = ((item.AccessMode == EngineeringAttributeAccessMode.ReadWrite) ? writable : ((item.AccessMode != EngineeringAttributeAccessMode.Read) ? null : readOnly));
				if (dictionary == null) {
					continue;
				}
				object attribute;
				try {
					attribute = engineeringObject.GetAttribute(item.Name);
				} catch (Exception exception) {
					RethrowIfFatal(exception, path + "." + item.Name, engineeringObject);
					this.AddDiagnostic(path + "." + item.Name + ": " + exception.Message);
					continue;
				}
				// Counted only after GetAttribute succeeded.
				AttributeReadCount++;
				dictionary[item.Name] = this.ConvertValue(attribute, path + "." + item.Name, depth, typeName);
			}
		}

		/// Resolves (and caches) the per-type read plan: the type's attribute and composition name lists, read in one
		/// GetAttributes call per engineering object instead of one per member. null when the type's
		/// GetAttributeInfos() cannot be used - each such type then uses the classic path for good, without
		/// re-probing the call on every instance.
		private ReadPlan GetReadPlan(IEngineeringObject engineeringObject, string path) {
			Type type = engineeringObject.GetType();
			if (this.readPlans.TryGetValue(type, out var cached)) {
				return cached;
			}
			ReadPlan plan = null;
			try {
				// Uses the same filter as the classic loop, so both paths read the same attribute
				// set.
				List<EngineeringAttributeInfo> attributeInfos = engineeringObject.GetAttributeInfos().Where((EngineeringAttributeInfo info) => info.Name != "Parent" && (info.AccessMode == EngineeringAttributeAccessMode.ReadWrite || info.AccessMode == EngineeringAttributeAccessMode.Read)).ToList();
				List<string> compNames = engineeringObject.GetCompositionInfos().Select((EngineeringCompositionInfo info) => info.Name).ToList();
				// AttributeNames keeps the order the batch GetAttributes result is indexed by.
				// AttributeSet holds only the read-write names and is used to route each value.
				plan = new ReadPlan(attributeInfos.Select((EngineeringAttributeInfo info) => info.Name).ToList(), new HashSet<string>(from info in attributeInfos
					where info.AccessMode == EngineeringAttributeAccessMode.ReadWrite
					select info.Name, StringComparer.Ordinal), compNames);
			} catch (Exception exception) {
				RethrowIfFatal(exception, path, engineeringObject);
				plan = null;
			}
			this.readPlans[type] = plan;
			return plan;
		}

		/// Reads one engineering object's attributes via the per-type read plan.
		/// @param writable/readOnly The object's read/write and read-only maps.
		/// @param path Path of the object.
		/// @param depth Nesting depth of the values read.
		/// @return true on success; false when the batch read failed.
		private bool ReadWithPlan(IEngineeringObject engineeringObject, ReadPlan plan, IDictionary<string, object> writable, IDictionary<string, object> readOnly, string path, int depth) {
			// With no attributes there is nothing to fetch, which counts as success.
			if (plan.AttributeNames.Count == 0) {
				return true;
			}
			IList<object> values;
			try {
				values = engineeringObject.GetAttributes(plan.AttributeNames);
			} catch (Exception exception) {
				RethrowIfFatal(exception, path, engineeringObject);
				return false;
			}
			// A missing or wrong-length result cannot be matched to names by index, so it returns
			// before anything is written.
			if (values == null || values.Count != plan.AttributeNames.Count) {
				return false;
			}
			string typeName = engineeringObject.GetType().Name;
			for (int i = 0; i < plan.AttributeNames.Count; i++) {
				string name = plan.AttributeNames[i];
				object value = values[i];
				AttributeReadCount++;
				// A placeholder is fetched again on its own. If that fails, the placeholder is
				// kept, counted as failed, and still converted.
				if (IsEngineeringContract(value))
				{
					FallbackReadCount++;
					try
					{
						value = engineeringObject.GetAttribute(name);
					}
					catch (Exception ex)
					{
						RethrowIfFatal(ex, path + "." + name, engineeringObject);
						this.AddDiagnostic(path + "." + name + ": " + ex.Message);
					}
					if (IsEngineeringContract(value))
					{
						FailedReadCount++;
					}
				}
				(plan.AttributeSet.Contains(name) ? writable : readOnly)[name] = this.ConvertValue(value, path + "." + name, depth, typeName);
			}
			return true;
		}

		/// Re-throws a failure that the read policy treats as fatal as an InvalidOperationException whose message
		/// names the path and the owner's runtime type.
		private static void RethrowIfFatal(Exception exception, string path, IEngineeringObject owner) {
			if (OpennessDefects.IsNonRecoverableException(exception)) {
				throw new InvalidOperationException(OpennessDefects.BuildDefectMessage(path, owner.GetType().Name), exception);
			}
		}

		/// Converts an already-obtained attribute set. Values that arrived only as contract placeholders are read
		/// again, all in one GetAttributes call; when that fails, each of them is read on its own.
		private void ReadAttributePairs(IEngineeringObject engineeringObject, IEnumerable<KeyValuePair<string, object>> pairs, IDictionary<string, object> into, string path, int depth) {
			string typeName = engineeringObject.GetType().Name;
			// Parent is dropped before counting or re-reading.
			List<KeyValuePair<string, object>> attributes = pairs.Where((KeyValuePair<string, object> pair) => pair.Key != "Parent").ToList();
			List<string> contractNames = attributes.Where((KeyValuePair<string, object> pair) => IsEngineeringContract(pair.Value)).Select((KeyValuePair<string, object> pair) => pair.Key).ToList();
			Dictionary<string, object> rereadValues = null;
			if (contractNames.Count > 0) {
				try {
					IList<object> values = engineeringObject.GetAttributes(contractNames);
					rereadValues = new Dictionary<string, object>(StringComparer.Ordinal);
					// Bounded by both counts, so a short result only covers a prefix of the names.
					// The rest fall back to single GetAttribute calls below.
					for (int i = 0; i < contractNames.Count && i < values.Count; i++) {
						rereadValues[contractNames[i]] = values[i];
					}
				} catch (Exception exception) {
					RethrowIfFatal(exception, path, engineeringObject);
					rereadValues = null;
				}
			}
			foreach (KeyValuePair<string, object> pair in attributes) {
				AttributeReadCount++;
				object value = pair.Value;
				if (IsEngineeringContract(value)) {
					FallbackReadCount++;
					// Uses the batch value when one exists for this name; otherwise it makes a
					// single read.
					if (rereadValues != null && rereadValues.TryGetValue(pair.Key, out var reread)) {
						value = reread;
					} else {
						try {
							value = engineeringObject.GetAttribute(pair.Key);
						} catch (Exception exception) {
							RethrowIfFatal(exception, path + "." + pair.Key, engineeringObject);
							this.AddDiagnostic(path + "." + pair.Key + ": " + exception.Message);
						}
					}
					if (IsEngineeringContract(value)) {
						FailedReadCount++;
					}
				}
				into[pair.Key] = this.ConvertValue(value, path + "." + pair.Key, depth, typeName);
			}
		}

		/// <summary>
		/// Reads each reflected property that neither attribute map has yet and always stores it as
		/// read-only. Null values are neither stored nor counted.
		/// </summary>
		private void ReadPropertyValues(IEngineeringObject engineeringObject, IDictionary<string, object> writable, IDictionary<string, object> readOnly, string path, int depth) {
			foreach (PropertyInfo item in GetReadableProperties(engineeringObject.GetType())) {
				if (!writable.ContainsKey(item.Name) && !readOnly.ContainsKey(item.Name)) {
					object value;
					try {
						value = item.GetValue(engineeringObject);
					} catch (Exception e) {
						RethrowIfFatal(e, path + "." + item.Name, engineeringObject);
						// Reflection wraps getter failures, so the inner exception's message is
						// recorded when there is one.
						this.AddDiagnostic(path + "." + item.Name + ": " + ((e.InnerException ?? e).Message));
						continue;
					}
					if (value != null) {
						AttributeReadCount++;
						readOnly[item.Name] = this.ConvertValue(value, path + "." + item.Name, depth, engineeringObject.GetType().Name);
					}
				}
			}
		}

		/// <summary>
		/// Keeps public, readable, non-indexed instance properties other than Parent whose type is
		/// MultilingualText, or is a non-enumerable engineering object type whose namespace starts
		/// with the declaring type's namespace. For a type in ...UI.Screens, a property typed in
		/// ...UI.Base is excluded. The result is sorted ordinally by name and cached per type.
		/// </summary>
		internal static PropertyInfo[] GetReadableProperties(Type type) {
			lock (PropertyCache) {
				if (PropertyCache.TryGetValue(type, out var cached)) {
					return cached;
				}
				// A type with no namespace gets an empty prefix, which every property namespace
				// matches.
				string namespacePrefix = type.Namespace ?? "";
				PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
					.Where((PropertyInfo p) => p.Name != "Parent" && p.GetIndexParameters().Length == 0 && p.CanRead)
					.Where((PropertyInfo p) => p.PropertyType == typeof(MultilingualText) || (typeof(IEngineeringObject).IsAssignableFrom(p.PropertyType) && !typeof(IEnumerable).IsAssignableFrom(p.PropertyType) && (p.PropertyType.Namespace ?? "").StartsWith(namespacePrefix, StringComparison.Ordinal)))
					.OrderBy((PropertyInfo p) => p.Name, StringComparer.Ordinal)
					.ToArray();
				PropertyCache[type] = properties;
				return properties;
			}
		}

		/// <summary>
		/// A null value gives an empty name and so returns false.
		/// </summary>
		internal static bool IsEngineeringContract(object value) {
			return (value?.GetType().FullName ?? "").StartsWith("Siemens.Engineering.Contract", StringComparison.Ordinal);
		}

		/// <summary>
		/// Tries the conversions in order: plain value, multilingual text as {"$mlt": map},
		/// engineering object as a nested node, enumerable as a list, and finally {"$str", "$clr"}
		/// for anything else. The list branch is reached only for values that ToPlainValue did not
		/// accept.
		/// </summary>
		private object ConvertValue(object value, string path, int depth, string ownerType) {
			if (ScreenFile.ToPlainValue(value, out var plain)) {
				return plain;
			}
			if (value is MultilingualText multilingualText) {
				if (!this.activeLanguagesResolved) {
					this.activeLanguagesResolved = true;
					this.activeLanguages = MultilingualTextHelper.GetActiveLanguages(multilingualText);
				}
				Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
				foreach (KeyValuePair<string, KeyValuePair<string, MultilingualTextItem>> item in MultilingualTextHelper.CreateTextEnumerable(multilingualText, this.activeLanguages))
				{
					// Stores the key of the inner pair under the outer key.
					dictionary[item.Key] = item.Value.Key;
				}
				return new Dictionary<string, object> { ["$mlt"] = dictionary };
			}
			if (value is IEngineeringObject child) {
				if (depth > MaxNestingDepth) {
					this.AddDiagnostic(string.Format("{0}: nesting deeper than {1} levels - not read", path, MaxNestingDepth));
					return null;
				}
				// ownerType is passed on so the nested object's skip list can depend on the type
				// that holds it.
				return this.ReadObject(child, path, depth + 1, ownerType);
			}
			if (value is IEnumerable enumerable) {
				List<object> list = new List<object>();
				foreach (object element in enumerable)
				{
					// Elements stay at the same depth; an engineering object element goes one
					// level deeper through the branch above.
					list.Add(this.ConvertValue(element, path, depth, ownerType));
				}
				return list;
			}
			return new Dictionary<string, object> {
				["$str"] = Convert.ToString(value, CultureInfo.InvariantCulture),
				["$clr"] = value.GetType().FullName
			};
		}

		private void AddDiagnostic(string message) {
			if (this.Diagnostics.Count < 200) {
				this.Diagnostics.Add(message);
			}
		}

		/// Collects the bounds of every screen item (rectangles directly, circles and ellipses from their centre and
		/// radii) and returns the names of those within the screen.
		internal static List<string> CollectScreenItemBounds(HmiScreen screen) {
			List<ScreenFile.ScreenItemBounds> list = new List<ScreenFile.ScreenItemBounds>();
			foreach (HmiScreenItemBase item in screen.ScreenItems) {
				IEngineeringObject engineeringObject = item;
				// Rectangle attributes are tried first. TryGetAttributes turns any failure into
				// null, so an item lacking them moves on to the centre forms.
				IList<object> values = TryGetAttributes(engineeringObject, "Left", "Top", "Width", "Height");
				if (values != null) {
					list.Add(new ScreenFile.ScreenItemBounds(item.Name, ToDouble(values[0]), ToDouble(values[1]), ToDouble(values[2]), ToDouble(values[3])));
					continue;
				}
				// A single radius is tried before separate X and Y radii. An item matching neither
				// form is left out.
				values = TryGetAttributes(engineeringObject, "CenterX", "CenterY", "Radius") ?? TryGetAttributes(engineeringObject, "CenterX", "CenterY", "RadiusX", "RadiusY");
				if (values != null) {
					double radiusX = ToDouble(values[2]);
					// For example, CenterX 100, CenterY 50 and Radius 20 give Left 80, Top 30,
					// Width 40 and Height 40.
					double radiusY = ((values.Count > 3) ? ToDouble(values[3]) : radiusX);
					list.Add(new ScreenFile.ScreenItemBounds(item.Name, ToDouble(values[0]) - radiusX, ToDouble(values[1]) - radiusY, radiusX * 2.0, radiusY * 2.0));
				}
			}
			// The screen size is converted with the invariant culture before the item bounds are
			// filtered against it.
			return ScreenFile.GetNamesWithinBounds(list, Convert.ToDouble(screen.Width, CultureInfo.InvariantCulture), Convert.ToDouble(screen.Height, CultureInfo.InvariantCulture), 0.6);
		}

		/// <summary>
		/// Catches every exception, including the kinds RethrowIfFatal would rethrow elsewhere.
		/// </summary>
		private static IList<object> TryGetAttributes(IEngineeringObject engineeringObject, params string[] names) {
			try {
				return engineeringObject.GetAttributes(names);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// A null attribute value counts as 0.
		/// </summary>
		private static double ToDouble(object value) {
			if (value == null) {
				return 0.0;
			}
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Immutable per-type result of GetReadPlan. Index i of AttributeNames matches index i of
		/// the batch GetAttributes result.
		/// </summary>
		private sealed class ReadPlan {
			internal ReadPlan(List<string> attributeNames, HashSet<string> attributeSet, List<string> compositionNames) {
				AttributeNames = attributeNames;
				AttributeSet = attributeSet;
				CompositionNames = compositionNames;
			}

			internal List<string> AttributeNames { get; }

			internal HashSet<string> AttributeSet { get; }

			internal List<string> CompositionNames { get; }
		}
	}
}

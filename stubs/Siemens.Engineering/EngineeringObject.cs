// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.ComponentModel;
using System.Reflection;
using System.Xml.Linq;

namespace Siemens.Engineering;

public interface IEngineeringInstance
{
    IEngineeringObject? Parent { get; }
}

public interface IEngineeringServiceProvider
{
    T? GetService<T>() where T : class;
}

public interface IEngineeringObject : IEngineeringInstance, IEngineeringServiceProvider
{
    object? GetAttribute(string name);
    void SetAttribute(string name, object? value);
    IList<KeyValuePair<string, object>> GetAttributes(AttributeAccessOptions options);
    IList<object> GetAttributes(IEnumerable<string> names);
    IList<EngineeringAttributeInfo> GetAttributeInfos();
    object GetComposition(string name);
    IList<EngineeringCompositionInfo> GetCompositionInfos();
    object? Invoke(string name, IEnumerable<KeyValuePair<Type, object>> parameters);
}

public enum AttributeAccessOptions { ReadOnly, ReadWrite, All }
public enum EngineeringAttributeAccessMode { Read, Write, ReadWrite }
public enum ExportOptions { WithDefaults }
public enum ImportOptions { None, Override }

public sealed record EngineeringAttributeInfo(string Name, EngineeringAttributeAccessMode AccessMode);
public sealed record EngineeringCompositionInfo(string Name);

public class EngineeringException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Base of every stand-in object: attributes are its public properties, compositions its
/// composition-typed properties, services the objects added with <see cref="AddService"/>.
/// </summary>
public abstract class EngineeringObject : IEngineeringObject
{
    readonly List<EngineeringObject> services = [];

    public IEngineeringObject? Parent { get; internal set; }

    /// <summary>The composition that holds this object, for Delete.</summary>
    internal IStore? Container { get; set; }

    /// <summary>The SimaticML document this object was imported from (written back on export).</summary>
    internal XDocument? Document { get; set; }

    /// <summary>The files of the "NAME files" folder beside the imported document.</summary>
    internal Dictionary<string, byte[]>? Files { get; set; }

    /// <summary>Element name of this kind in a SimaticML document, e.g. "Hmi.Globalization.MultiLingualGraphic".</summary>
    protected internal virtual string DocumentElement => GetType().FullName!["Siemens.Engineering.".Length..];

    internal string? ObjectName => GetType().GetProperty("Name")?.GetValue(this) as string;

    public T? GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();

    internal protected TService AddService<TService>(TService service) where TService : EngineeringObject
    {
        services.Add(Own(service));
        return service;
    }

    internal IEnumerable<EngineeringObject> Services => services;

    /// <summary>Makes this object the parent of <paramref name="child"/> (for single-object properties).</summary>
    internal protected TChild Own<TChild>(TChild child) where TChild : EngineeringObject
    {
        child.Parent = this;
        return child;
    }

    internal IEnumerable<PropertyInfo> Properties() =>
        GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0);

    static bool IsComposition(PropertyInfo p) => typeof(IEngineeringComposition).IsAssignableFrom(p.PropertyType);
    static bool IsWritable(PropertyInfo p) => p.GetSetMethod() != null;
    IEnumerable<PropertyInfo> AttributeProperties() => Properties().Where(p => !IsComposition(p));

    PropertyInfo Attribute(string name) => AttributeProperties().FirstOrDefault(p => p.Name == name)
        ?? throw new EngineeringException($"{GetType().Name} has no attribute '{name}'");

    public object? GetAttribute(string name) => Attribute(name).GetValue(this);

    public void SetAttribute(string name, object? value)
    {
        var property = Attribute(name);
        if (!IsWritable(property)) throw new EngineeringException($"The attribute '{name}' of {GetType().Name} is read-only");
        property.SetValue(this, ConvertValue(value, property.PropertyType));
    }

    public IList<KeyValuePair<string, object>> GetAttributes(AttributeAccessOptions options) =>
        AttributeProperties().Where(p => options == AttributeAccessOptions.All || IsWritable(p) == (options == AttributeAccessOptions.ReadWrite))
            .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(this)!)).ToList();

    public IList<object> GetAttributes(IEnumerable<string> names) => names.Select(n => GetAttribute(n)!).ToList();

    public IList<EngineeringAttributeInfo> GetAttributeInfos() =>
        AttributeProperties().Select(p => new EngineeringAttributeInfo(p.Name, IsWritable(p) ? EngineeringAttributeAccessMode.ReadWrite : EngineeringAttributeAccessMode.Read)).ToList();

    public object GetComposition(string name) =>
        Properties().FirstOrDefault(p => p.Name == name && IsComposition(p))?.GetValue(this)
        ?? throw new EngineeringException($"{GetType().Name} has no composition '{name}'");

    public IList<EngineeringCompositionInfo> GetCompositionInfos() =>
        Properties().Where(IsComposition).Select(p => new EngineeringCompositionInfo(p.Name)).ToList();

    public object? Invoke(string name, IEnumerable<KeyValuePair<Type, object>> parameters)
    {
        // The Type keys of the parameters are ignored: the first public method with this name and
        // argument count is called. Openness selects the action by its parameter types as well.
        var arguments = parameters.Select(p => p.Value).ToArray();
        var method = GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arguments.Length)
            ?? throw new EngineeringException($"{GetType().Name} has no action '{name}'");
        return method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }

    public void Delete()
    {
        if (Container == null) throw new EngineeringException($"This {GetType().Name} cannot be deleted");
        Container.Remove(this);
    }

    /// <summary>
    /// Writes this object as a SimaticML-style document: the document it was imported from with its
    /// attributes updated, or a new one listing its plain attributes.
    /// </summary>
    public void Export(FileInfo path, ExportOptions options)
    {
        // An object that was never imported gets a skeleton document with only its plain
        // attributes and a version fixed to V18. Openness exports the object's full SimaticML in
        // the running portal's version.
        var document = Document != null ? new XDocument(Document)
            : new XDocument(new XElement("Document", new XElement("Engineering", new XAttribute("version", "V18")),
                new XElement(DocumentElement, new XAttribute("ID", "0"), new XElement("AttributeList"))));
        var root = RootOf(document) ?? throw new EngineeringException("The document has no object");
        var list = root.Element("AttributeList") ?? new XElement("AttributeList");
        if (list.Parent == null) root.AddFirst(list);
        foreach (var p in AttributeProperties().Where(p => IsPlain(p.PropertyType)))
        {
            var value = p.GetValue(this);
            if (value == null) continue;
            if (list.Element(p.Name) is { } element) element.SetValue(value);
            else if (Document == null || p.Name == "Name") list.Add(new XElement(p.Name, value));
        }
        WriteContent(root);
        Directory.CreateDirectory(path.DirectoryName!);
        // Save overwrites an existing file, whereas an Openness export throws when the target file
        // already exists.
        document.Save(path.FullName);
        if (Files is { Count: > 0 })
        {
            var folder = Path.Combine(path.DirectoryName!, Path.GetFileNameWithoutExtension(path.Name) + " files");
            Directory.CreateDirectory(folder);
            foreach (var (name, bytes) in Files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        }
    }

    /// <summary>Sets the plain attributes an imported document lists (the reverse of Export).</summary>
    internal void ReadDocument(XDocument document, FileInfo path)
    {
        foreach (var element in RootOf(document)?.Element("AttributeList")?.Elements() ?? [])
        {
            var property = GetType().GetProperty(element.Name.LocalName);
            if (property?.SetMethod != null && IsPlain(property.PropertyType)) property.SetValue(this, ConvertValue(element.Value, property.PropertyType));
        }
        ReadContent(RootOf(document)!);
        Document = document;
        var folder = Path.Combine(path.DirectoryName!, Path.GetFileNameWithoutExtension(path.Name) + " files");
        Files = Directory.Exists(folder) ? Directory.GetFiles(folder).ToDictionary(f => Path.GetFileName(f), File.ReadAllBytes) : null;
    }

    /// <summary>Writes what this kind holds beyond its plain attributes into its document's object (replacing what was there); read back by ReadContent.</summary>
    protected internal virtual void WriteContent(XElement root) { }

    protected internal virtual void ReadContent(XElement root) { }

    internal static XElement? RootOf(XDocument document) =>
        document.Root?.Elements().FirstOrDefault(e => e.Name.LocalName is not ("Engineering" or "DocumentInfo"));

    static bool IsPlain(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
    }

    /// <summary>All objects this one holds: composition items, owned single objects and services.</summary>
    internal IEnumerable<EngineeringObject> Children() =>
        Properties().Where(p => p.Name != nameof(Parent)).Select(p => p.GetValue(this))
            .SelectMany(v => v is IEngineeringComposition c ? c.OfType<EngineeringObject>()
                : v is EngineeringObject e && e.Parent == this ? [e] : Enumerable.Empty<EngineeringObject>())
            .Concat(services);

    internal IEnumerable<EngineeringObject> Descendants() => Children().SelectMany(c => c.Descendants()).Prepend(this);

    /// <summary>Sets a property through its setter of any visibility (loader, Create parameters).</summary>
    internal void SetMember(string name, object? value)
    {
        var property = GetType().GetProperty(name);
        if (property?.SetMethod == null) throw new EngineeringException($"{GetType().Name} has no settable attribute '{name}'");
        property.SetValue(this, ConvertValue(value, property.PropertyType));
    }

    /// <summary>Converts a value, or the text of one, to <paramref name="type"/> (string, bool, numbers, enums, cultures, or a type with a string constructor).</summary>
    internal static object? ConvertValue(object? value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value)) return value;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value is not string text)
            return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        var converter = TypeDescriptor.GetConverter(target);
        return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(text) : Activator.CreateInstance(target, text);
    }
}

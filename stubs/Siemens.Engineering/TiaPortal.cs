// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Collections;
using System.Reflection;
using System.Xml.Linq;

namespace Siemens.Engineering;

public enum TiaPortalMode { WithoutUserInterface }

public sealed class TiaPortal : EngineeringObject, IDisposable
{
    public TiaPortal(TiaPortalMode mode) { }

    public ProjectComposition Projects => field ??= new(this);

    public ExclusiveAccess ExclusiveAccess(string text) => new() { Text = text };

    public void Dispose()
    {
        foreach (var project in Projects.ToList()) project.Close();
    }
}

/// <summary>Changes apply at once; a transaction disposed without commit undoes them.</summary>
public sealed class ExclusiveAccess : IDisposable
{
    public string Text { get; set; } = "";
    public Transaction Transaction(Project project, string text) => new(project);
    public void Dispose() { }
}

/// <summary>
/// Keeps, when it begins, the fields of every stand-in object, list and document its project reaches;
/// disposed without <see cref="CommitOnDispose"/>, it puts them back.
/// </summary>
public sealed class Transaction : IDisposable
{
    readonly Dictionary<object, object?[]> saved = new(ReferenceEqualityComparer.Instance);
    bool commit;

    internal Transaction(Project project) => Save(project);

    void Save(object? value)
    {
        if (value is null or TiaPortal || saved.ContainsKey(value)) return;
        if (value is XDocument document) saved[value] = [new XDocument(document)];
        else if (value is IList { IsFixedSize: false } list) foreach (var item in saved[value] = list.Cast<object?>().ToArray()) Save(item);
        else if (value.GetType() is { IsClass: true } type && type.Assembly == typeof(Transaction).Assembly)
            foreach (var item in saved[value] = Fields(type).Select(f => f.GetValue(value)).ToArray()) Save(item);
    }

    static IEnumerable<FieldInfo> Fields(Type? type) => type == null ? []
        : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Concat(Fields(type.BaseType));

    public void CommitOnDispose() => commit = true;

    public void Dispose()
    {
        if (commit) return;
        foreach (var (value, values) in saved)
            if (value is XDocument document) document.ReplaceNodes(((XDocument)values[0]!).Nodes());
            else if (value is IList list) { list.Clear(); foreach (var item in values) list.Add(item); }
            else foreach (var (field, item) in Fields(value.GetType()).Zip(values)) field.SetValue(value, item);
    }
}

public class ProjectComposition(EngineeringObject owner) : Composition<Project>(owner)
{
    public Project Open(FileInfo path)
    {
        if (!path.Exists) throw new EngineeringException($"The project file '{path.FullName}' does not exist");
        var root = XDocument.Load(path.FullName).Root!;
        if (root.Name.LocalName != nameof(Project)) throw new EngineeringException($"'{path.Name}' is not a project file: its root is <{root.Name.LocalName}>, not <Project>");
        var project = Add(new Project { Name = Path.GetFileNameWithoutExtension(path.Name), Path = path });
        ProjectFile.Fill(project, root);
        return project;
    }
}

/// <summary>A service that the project file places below an object, such as a device item's network interface.</summary>
internal interface IFileService;

/// <summary>
/// Reads the stand-in's project file. An element names a stand-in type (by simple name, or by its
/// name below "Siemens.Engineering." when the simple name is ambiguous) and its attributes set the
/// same-named properties. A child element goes into the first composition of the parent whose
/// element type fits it, else into an empty single-object property of a fitting type, else the
/// same search in the parent's services; a child of a type marked <see cref="IFileService"/> becomes
/// a service of the parent instead. An element named after a property of its parent fills
/// that property's object (created when empty) or, for a composition, receives the children; one
/// named after a service of its parent fills that service.
/// </summary>
internal static class ProjectFile
{
    static readonly Type[] Types = typeof(EngineeringObject).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(EngineeringObject)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();

    internal static void Fill(EngineeringObject target, XElement element)
    {
        foreach (var attribute in element.Attributes()) target.SetMember(attribute.Name.LocalName, attribute.Value);
        foreach (var child in element.Elements()) Place(target, child);
    }

    static void Place(EngineeringObject parent, XElement element)
    {
        var property = parent.GetType().GetProperty(element.Name.LocalName);
        if (property != null && (typeof(IEngineeringComposition).IsAssignableFrom(property.PropertyType) || property.PropertyType.IsSubclassOf(typeof(EngineeringObject))))
        {
            var value = property.GetValue(parent);
            if (value is IStore store)
            {
                foreach (var child in element.Elements())
                {
                    var item = New(child);
                    if (!store.ElementType.IsInstanceOfType(item)) throw new EngineeringException($"<{child.Name}> does not belong in {parent.GetType().Name}.{property.Name}");
                    store.Add(item);
                    Fill(item, child);
                }
                return;
            }
            if (value == null)
            {
                value = Activator.CreateInstance(property.PropertyType)!;
                property.SetValue(parent, value);
                ((EngineeringObject)value).Parent = parent;
            }
            Fill((EngineeringObject)value, element);
            return;
        }
        if (parent.Services.FirstOrDefault(service => service.GetType().Name == element.Name.LocalName) is { } filled)
        {
            Fill(filled, element);
            return;
        }
        var created = New(element);
        if (!(created is IFileService && parent.AddService(created) != null) && !Attach(parent, created)) throw new EngineeringException($"<{element.Name}> has no place in <{parent.GetType().Name}>");
        Fill(created, element);
    }

    static bool Attach(EngineeringObject owner, EngineeringObject child)
    {
        foreach (var property in owner.Properties().Where(p => p.Name != nameof(EngineeringObject.Parent)))
        {
            var value = property.GetValue(owner);
            if (value is IStore store && store.ElementType.IsInstanceOfType(child))
            {
                store.Add(child);
                return true;
            }
            if (value == null && property.SetMethod != null && property.PropertyType.IsInstanceOfType(child))
            {
                property.SetValue(owner, child);
                child.Parent = owner;
                return true;
            }
        }
        return owner.Services.Any(service => Attach(service, child));
    }

    static EngineeringObject New(XElement element)
    {
        var name = element.Name.LocalName;
        var found = Types.Where(t => t.Name == name || t.FullName == "Siemens.Engineering." + name).ToList();
        if (found.Count != 1)
            throw new EngineeringException(found.Count == 0 ? $"<{name}> names no stand-in type"
                : $"<{name}> is ambiguous: write one of " + string.Join(", ", found.Select(t => "<" + t.FullName!["Siemens.Engineering.".Length..] + ">")));
        return (EngineeringObject)Activator.CreateInstance(found[0])!;
    }
}

// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Collections;
using System.Xml.Linq;

namespace Siemens.Engineering;

public interface IEngineeringComposition : IEnumerable
{
    IEngineeringObject Create(Type type, IEnumerable<KeyValuePair<string, object>> parameters);
    IList<EngineeringCreationInfo> GetCreationInfos();
}

public sealed record EngineeringCreationInfo(Type Type, IList<EngineeringCreationParameterInfo> ParameterInfos);
public sealed record EngineeringCreationParameterInfo(string Name, bool IsMandatory);

/// <summary>What the loader and Delete need of any composition.</summary>
internal interface IStore
{
    Type ElementType { get; }
    void Add(EngineeringObject item);
    void Remove(EngineeringObject item);
}

/// <summary>
/// The one list-backed composition. Named compositions derive from it in one line:
/// <c>public class DeviceComposition(EngineeringObject owner) : Composition&lt;Device&gt;(owner);</c>
/// </summary>
public class Composition<T>(EngineeringObject owner) : IEngineeringComposition, IEnumerable<T>, IStore where T : EngineeringObject
{
    readonly List<T> items = [];

    public int Count => items.Count;
    public T this[int index] => items[index];
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public T? Find(string name) => items.FirstOrDefault(i => i.ObjectName == name);

    public T Create(string name) => (T)Create(typeof(T), [new("Name", name)]);

    public IEngineeringObject Create(Type type, IEnumerable<KeyValuePair<string, object>> parameters)
    {
        if (!CreatableTypes().Contains(type)) throw new EngineeringException($"A {type.Name} cannot be created in this composition of {typeof(T).Name}");
        var item = (T)Activator.CreateInstance(type)!;
        foreach (var (name, value) in parameters) item.SetMember(name, value);
        if (item.ObjectName is { } itemName && Find(itemName) != null) throw new EngineeringException($"An object named '{itemName}' already exists");
        return Add(item);
    }

    public IList<EngineeringCreationInfo> GetCreationInfos() =>
        CreatableTypes().Select(t => new EngineeringCreationInfo(t,
            t.GetProperty("Name")?.SetMethod != null ? [new EngineeringCreationParameterInfo("Name", true)] : [])).ToList();

    static IEnumerable<Type> CreatableTypes() => typeof(T).Assembly.GetTypes()
        .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);

    /// <summary>
    /// Imports the object of a SimaticML document written by Export: its kind comes from the
    /// document's root element, its attributes from the AttributeList; it keeps the document.
    /// </summary>
    public IList<T> Import(FileInfo path, ImportOptions options)
    {
        if (!path.Exists) throw new EngineeringException($"The file '{path.FullName}' does not exist");
        var document = XDocument.Load(path.FullName);
        var root = EngineeringObject.RootOf(document)?.Name.LocalName ?? throw new EngineeringException($"'{path.Name}' holds no object");
        var item = CreatableTypes().Select(t => (T)Activator.CreateInstance(t)!).FirstOrDefault(o => o.DocumentElement == root)
            ?? throw new EngineeringException($"A {root} cannot be imported into this composition of {typeof(T).Name}");
        // Only the AttributeList's plain values and what ReadContent reads are taken from the
        // document, which is kept for Export. Openness, by contrast, imports the document's whole
        // content into the project.
        item.ReadDocument(document, path);
        var name = item.ObjectName;
        if (string.IsNullOrEmpty(name)) throw new EngineeringException($"'{path.Name}' gives the {root} no name");
        var existing = Find(name);
        if (existing != null && options != ImportOptions.Override) throw new EngineeringException($"An object named '{name}' already exists");
        if (existing != null)
        {
            items[items.IndexOf(existing)] = item;
            existing.Container = null;
            existing.Parent = null;
            Own(item);
        }
        else Add(item);
        return [item];
    }

    internal T Add(T item)
    {
        items.Add(Own(item));
        return item;
    }

    T Own(T item)
    {
        item.Parent = owner;
        item.Container = this;
        return item;
    }

    Type IStore.ElementType => typeof(T);
    void IStore.Add(EngineeringObject item) => Add((T)item);
    void IStore.Remove(EngineeringObject item)
    {
        if (items.Remove((T)item)) (item.Container, item.Parent) = (null, null);
    }
}

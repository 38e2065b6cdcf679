namespace App.MultiLingual;

/// <summary>
/// Name, type and two-way flag of a widget parameter read from its SVG file.
/// </summary>
internal sealed class ParsedBlockInfo
{
    /// <summary>
    /// Values are stored as given, with no null or empty checks.
    /// </summary>
    internal ParsedBlockInfo(string name, string type, bool isTwoWay)
    {
        Name = name;
        Type = type;
        IsTwoWay = isTwoWay;
    }

    internal string Name { get; }

    internal string Type { get; }

    internal bool IsTwoWay { get; }
}

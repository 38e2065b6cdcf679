namespace App.MultiLingual;

/// <summary>
/// Name, path and flag of a block read from a source file.
/// </summary>
internal sealed class ParsedBlockInfo
{
    /// <summary>
    /// Values are stored as given, with no null or empty checks.
    /// </summary>
    internal ParsedBlockInfo(string name, string path, bool isFlagged)
    {
        Name = name;
        Path = path;
        IsFlagged = isFlagged;
    }

    internal string Name { get; }

    internal string Path { get; }

    internal bool IsFlagged { get; }
}

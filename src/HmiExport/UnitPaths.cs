using System.IO;

namespace HmiExport
{
    /// <summary>The part folders of a unit folder, as UnitExporter writes them.</summary>
    public static class UnitPaths
    {
        public static readonly string[] ProgramBlocks = { "Program blocks" };

        public static readonly string[] DataTypes = { "PLC data types" };

        public static readonly string[] PlcTags = { "PLC tags" };

        /// <summary>The folder of <paramref name="part"/> below the unit folder, or null when it is absent.</summary>
        public static string Resolve(string unitFolder, string[] part)
        {
            string folder = Path.Combine([unitFolder, .. part]);
            return Directory.Exists(folder) ? folder : null;
        }
    }
}

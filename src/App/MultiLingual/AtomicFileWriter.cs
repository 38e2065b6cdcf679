/*
 * Lets a caller produce a file through a delegate that writes to a temporary path in the target's
 * folder. The result then replaces any existing target, and a leftover temporary file is removed
 * even when writing or moving fails.
 */
using System;
using System.IO;
namespace App.MultiLingual
{
    internal static class AtomicFileWriter
    {
        internal static void WriteFileAtomically(string path, System.Action<FileInfo> write)

        {

            // The temporary name shares the target's folder and extension, so the final move stays
            // on one volume. For example, report.xml gives ~report_ followed by 32 hex digits and
            // .xml.
            string tempPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", $"~{Path.GetFileNameWithoutExtension(path)}_{Guid.NewGuid():N}{Path.GetExtension(path)}");

            try

            {

                write(new FileInfo(tempPath));

                if (!File.Exists(tempPath))

                    throw new IOException("The export did not write " + Path.GetFileName(path));

                if (File.Exists(path))

                    File.Delete(path);

                File.Move(tempPath, path);

            }

            finally

            {

                if (File.Exists(tempPath))

                    try { File.Delete(tempPath); } catch { }

            }

        }
    }
}

/*
 * Writes bytes to a file through a uniquely named temporary file in the same folder, which then
 * replaces the target or is moved onto it; the temporary file is deleted if any step fails.
 */
using System;
using System.IO;

namespace CorretorOrtografico
{
    internal static class DictionaryStorage
    {
        internal static void AtomicWrite(string path, byte[] bytes)
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(partial, bytes);
                if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
        }
    }
}

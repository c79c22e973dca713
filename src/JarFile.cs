/*
 * Extracts only the .class entries of a jar (zip) archive into a freshly emptied directory,
 * recreating each entry's folder path beneath it. Unpack wipes and recreates the destination, then
 * walks the entries and checks each target path with IsInsideDirectory before creating folders or
 * writing files, so names with ".." segments or rooted paths are skipped instead of written
 * outside the destination.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Threading;

namespace JavaDependencies
{
    class JarFile
    {
        /// <summary>
        /// Archive path as given; FileInfo resolves it against the current directory when Unpack
        /// runs.
        /// </summary>
        private string _filename;


        public JarFile(string filename)
        {
            _filename = filename;
        }

        public void Unpack(string destPath)
        {
            Console.WriteLine("\r\n\r\n--- Unpack Library: " + _filename + " to " + destPath);
            FileInfo jarFileInfo = new FileInfo(_filename);
            DirectoryInfo di = new DirectoryInfo(destPath);
            // Removes the previous extraction recursively so stale classes from an earlier run do
            // not remain; on failure it waits two seconds and tries once more, and a second
            // failure propagates out of Unpack.
            if (di.Exists)
            {
                try
                {
                    di.Delete(true);
                }
                catch (Exception)
                {
                    Thread.Sleep(2000);
                    Console.WriteLine("Deleting " + di.FullName + " Failed");
                    di.Delete(true);
                }
            }
            di.Create();

            // Numbers only the progress lines, so it counts class entries, not all entries.
            int entryCount = 1;
            using (ZipFile zipFile = new ZipFile(jarFileInfo.FullName))
            {
                foreach (ZipEntry entry in zipFile)
                {
                    // only need class files
                    if (!entry.Name.EndsWith(".class"))
                    {
                        continue;
                    }
                    Console.WriteLine(string.Format("{0} {1}", entryCount++, entry));
                    if (!entry.IsFile)
                    {
                        if (!IsInsideDirectory(di.FullName, Path.Combine(di.FullName, entry.Name)))
                        {
                            Console.WriteLine("Skipping entry outside " + di.FullName + ": " + entry.Name);
                            continue;
                        }
                        Console.WriteLine("Create directory: " + Path.Combine(di.FullName, entry.Name));
                        Directory.CreateDirectory(Path.Combine(di.FullName, entry.Name));
                        continue;
                    }
                    byte[] buffer = new byte[2048];
                    // Parent folder of the entry under the destination, e.g. entry "a/b/C.class"
                    // gives dest/a/b, created before the file is written.
                    string fullPath = Path.Combine(di.FullName, Path.GetDirectoryName(entry.Name));
                    if (!IsInsideDirectory(di.FullName, Path.Combine(fullPath, Path.GetFileName(entry.Name))))
                    {
                        Console.WriteLine("Skipping entry outside " + di.FullName + ": " + entry.Name);
                        continue;
                    }
                    if (!Directory.Exists(fullPath))
                        Directory.CreateDirectory(fullPath);
                    fullPath = Path.Combine(fullPath, Path.GetFileName(entry.Name));

                    // Copies the decompressed entry through the 2048-byte buffer, overwriting any
                    // existing file of that name.
                    using (System.IO.Stream zipStream = zipFile.GetInputStream(entry))
                    using (FileStream streamWriter = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                }
            }
        }

        /// <summary>
        /// True when path resolves under baseDir. A separator is appended to the base so a sibling
        /// such as "temp2" does not match "temp". Case is ignored.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}

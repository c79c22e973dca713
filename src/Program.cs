/*
 * Finds which classes from a library jar a set of compiled project classes need, directly or
 * transitively, and copies those class files into the project directory. Main parses every class
 * file under the project directory into a queue, unpacks the jar's classes into a temp folder
 * beside the executable, then takes classes off the queue, follows each class entry in their
 * constant pools to a matching extracted file and queues each newly found one. It ends by printing
 * who references whom and copying the needed files.
 */
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System;
using System.Security.Permissions;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace JavaDependencies
{
    class Program
    {
        /// <summary>
        /// Work queue processed front first; a library class joins it at most once because
        /// _neededClassFiles is checked first.
        /// </summary>
        static List<JavaClassFile> _pendingClassFiles = new List<JavaClassFile>();
        /// <summary>
        /// Every parsed class keyed by its internal name, so a class reached twice is parsed once.
        /// </summary>
        static Dictionary<string, JavaClassFile> _javaClassFiles = new Dictionary<string, JavaClassFile>();
        /// <summary>
        /// Library classes found to be needed, keyed by full path under the temp folder; these are
        /// the files copied at the end.
        /// </summary>
        static Dictionary<string, JavaClassFile> _neededClassFiles = new Dictionary<string, JavaClassFile>();

        /// <summary>
        /// An empty className means the name is unknown, so the file is parsed and its name read
        /// from it; a name already in the map returns the cached object, which may be a project
        /// class of that name rather than the library file. Adding a parsed name that is already
        /// present throws.
        /// </summary>
        static JavaClassFile GetJavaClassFile(FileInfo fileInfo, string className)
        {
            if ("".Equals(className) || !_javaClassFiles.ContainsKey(className))
            {
                JavaClassFile javaClassFile = new JavaClassFile(fileInfo);
                className = javaClassFile.GetClassName();
                _javaClassFiles.Add(className, javaClassFile);
            }
            return _javaClassFiles[className];
        }

        /// <summary>
        /// Same containment test as in JarFile: the trailing separator stops a sibling prefix
        /// match, and case is ignored.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Version 2.1");
            string currentDir = System.Reflection.Assembly.GetExecutingAssembly().Location;
            currentDir = Path.GetDirectoryName(currentDir);
            // Expects the project directory first and the jar path second; the jar path is
            // combined with the executable's folder, so a relative path is taken from there and an
            // absolute one used as is.
            if (args.Length < 2)
            {
                Console.WriteLine("Invalid arguments");
                return;
            }
            DateTime t = DateTime.Now;
            string projectDir = args[0];
            string libraryFile = Path.Combine(currentDir, args[1]);
            // Extraction folder beside the executable; Unpack deletes it first, so each run starts
            // empty.
            string libraryDirName = Path.Combine(currentDir, "temp");

            DirectoryInfo dirInfo = new DirectoryInfo(projectDir);
            Console.WriteLine("Project directory: " + dirInfo.FullName);
            
            // All project classes, in any subfolder, seed the queue; each is parsed here.
            foreach (FileInfo file in dirInfo.GetFiles("*.class", SearchOption.AllDirectories))
            {
                JavaClassFile javaClassFile = GetJavaClassFile(file, "");
                _pendingClassFiles.Add(javaClassFile);
            }
            
            Console.WriteLine("Library directory: " + libraryFile);
            JarFile libraryJarFile = new JarFile(libraryFile);
            libraryJarFile.Unpack(libraryDirName);

            while (_pendingClassFiles.Count > 0)
            {
                JavaClassFile jcf = _pendingClassFiles[0];
                _pendingClassFiles.RemoveAt(0);
                Console.WriteLine("\r\nParsing " + jcf.GetClassName() + " ---");

                CONSTANT_POOL_ENTRY[] cp_entries = jcf.cp_entries;
                bool noDependencies = true;
                List<string> dependsOn = new List<string>();
                // Only class entries lead to dependencies; null slots are entries the parser did
                // not keep.
                for (int i = 0; i < cp_entries.Length; i++)
                {
                    if (cp_entries[i] == null)
                        continue;
                    switch (cp_entries[i].tag)
                    {
                        case 5:
                        case 6:
                            i++;
                            break;
                        case 7:
                            CLASS_INFO cls = (CLASS_INFO)cp_entries[i];
                            ushort name_index = cls.name_index;
                            UTF8_INFO utf8_info = (UTF8_INFO)cp_entries[name_index - 1];
                            string className = Encoding.ASCII.GetString(utf8_info.bytes);
                            // Maps the internal name to a path, e.g. "a/b/C" becomes
                            // temp/a/b/C.class; a class counts as a dependency only if that file
                            // was extracted.
                            string classFile = Path.Combine(libraryDirName, className.Replace('/', Path.DirectorySeparatorChar)) + ".class";
                            if (IsInsideDirectory(libraryDirName, classFile) && File.Exists(classFile) && !className.Equals(jcf.GetClassName())) //ignore self-reference
                            {
                                bool headerWritten = false;
                                // dependsOn keeps a class named twice in one pool from printing
                                // twice; headerWritten ends the output line.
                                if (!dependsOn.Contains(className))
                                {
                                    //header
                                    if (noDependencies)
                                    {
                                        noDependencies = false;
                                        Console.WriteLine("  " + jcf.GetClassName() + " requires the following classes ---");
                                    }
                                    dependsOn.Add(className);
                                    headerWritten = true;
                                    //entry
                                    Console.Write("    Depends on: " + className);
                                }
                                // First sighting of a library class: it is parsed or fetched,
                                // queued and recorded, marked with an asterisk. Later sightings
                                // only add the referencing class.
                                if (!_neededClassFiles.ContainsKey(classFile))
                                {
                                    JavaClassFile cf = GetJavaClassFile(new FileInfo(classFile), className);
                                    if (!cf.GetClassName().Equals(jcf.GetClassName()) && !cf.ReferencedBy.Contains(jcf))
                                    {
                                        cf.ReferencedBy.Add(jcf);
                                    }
                                    Console.Write(" *");
                                    _pendingClassFiles.Add(cf);
                                    _neededClassFiles.Add(classFile, cf);
                                }
                                else
                                {
                                    JavaClassFile cf = _neededClassFiles[classFile];
                                    if (!cf.GetClassName().Equals(jcf.GetClassName()) && !cf.ReferencedBy.Contains(jcf))
                                    {
                                        cf.ReferencedBy.Add(jcf);
                                    }
                                }
                                if (headerWritten)
                                {
                                    Console.WriteLine();
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            Console.WriteLine("\r\n");
            foreach (KeyValuePair<string, JavaClassFile> kvp in _neededClassFiles)
            {
                JavaClassFile cf = kvp.Value;
                Console.WriteLine("\r\n" + cf.GetClassName());
                foreach (JavaClassFile rb in cf.ReferencedBy)
                {
                    Console.WriteLine("   is referenced by " + rb.GetClassName());
                }
            }
            Console.WriteLine("\r\n");

            foreach (KeyValuePair<string, JavaClassFile> kvp in _neededClassFiles)
            {
                string needed_classFile = kvp.Key;
                JavaClassFile needed_cf = kvp.Value;
                // Strips the temp prefix and a leading separator, e.g. temp/a/b/C.class becomes
                // a/b/C.class, copied to the same relative place under the project directory,
                // overwriting any file there.
                if (needed_classFile.StartsWith(libraryDirName))
                {
                    string target_classFile = needed_classFile.Substring(libraryDirName.Length);
                    if (target_classFile.StartsWith(Path.DirectorySeparatorChar))
                        target_classFile = target_classFile.Substring(1);
                    string target_path = Path.Combine(projectDir, target_classFile);
                    double sizeKb = 0;
                    // Size shown in kilobytes with two decimals.
                    if (needed_cf.FileInfo.Exists)
                        sizeKb = needed_cf.FileInfo.Length / 1024.0;
                    else
                        Console.WriteLine(target_classFile + " NOT FOUND");
                    Console.WriteLine("Copy " + target_classFile + " (" + sizeKb.ToString("0.00") + "KB)");

                    FileInfo target_fileInfo = new FileInfo(target_path);
                    if (!target_fileInfo.Directory.Exists)
                        target_fileInfo.Directory.Create();
                    File.Copy(needed_classFile, target_path, true);
                }
            }
            double totalTimeTaken = DateTime.Now.Subtract(t).TotalSeconds;
            Console.WriteLine(totalTimeTaken.ToString("0.00 seconds") + "\r\n\r\n");
            // Waits for console input before exiting.
            Console.Read();
        }
    }
}

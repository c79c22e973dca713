using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JavaDependencies.Tests
{
    // Each test starts the built program as its own process: it keeps its state in static fields and unpacks into the one temp/ beside itself.
    // data/library.jar holds the classes compiled from data/library/**/*.java; data/project/**/*.class are compiled from the .java beside them.
    public class ProgramTests : IDisposable
    {
        static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");
        static readonly string LibraryJar = Path.Combine(DataDir, "library.jar");
        /// <summary>
        /// CopyProject fills this per-test folder and the program copies classes into it, so data/
        /// is never written to.
        /// </summary>
        readonly string _tempDir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_tempDir, true);
        }

        string CopyProject()
        {
            string projectDir = Path.Combine(_tempDir, "project");
            Directory.CreateDirectory(Path.Combine(projectDir, "app"));
            File.Copy(Path.Combine(DataDir, "project", "module-info.class"), Path.Combine(projectDir, "module-info.class"));
            foreach (string file in Directory.GetFiles(Path.Combine(DataDir, "project", "app"), "*.class"))
            {
                File.Copy(file, Path.Combine(projectDir, "app", Path.GetFileName(file)));
            }
            return projectDir;
        }

        static string Run(params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JavaDependencies.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(startInfo))
            {
                // Closing input up front means any read of standard input in the program sees end
                // of stream at once instead of waiting, so a test cannot hang.
                process.StandardInput.Close();
                // Read all output before waiting for exit, or a child that fills the pipe buffer
                // blocks and WaitForExit never returns.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                // Windows writes \r\n, so strip \r and let every expectation use \n alone.
                return output.Replace("\r", "");
            }
        }

        [Fact]
        public void Report_ListsEachClassDependenciesAndWhoReferencesEachNeededClass()
        {
            string output = Run(CopyProject(), LibraryJar);

            // module-info's pool holds Module and Package entries; reading them in step lets every class be reported.
            Assert.Contains("Parsing module-info ---\n\nParsing app/", output);
            Assert.Contains("app/Main requires the following classes ---\n    Depends on: com/acme/util/Strings", output);
            Assert.Contains("app/Other requires the following classes ---\n    Depends on: com/acme/io/Reader", output);
            Assert.Contains("com/acme/util/Strings requires the following classes ---\n    Depends on: com/acme/util/Helper", output);
            // The referrers must appear in this order with nothing between them.
            Assert.Contains("\ncom/acme/util/Helper\n   is referenced by com/acme/util/Strings\n   is referenced by com/acme/io/Reader\n", output);
        }

        [Fact]
        public void Copy_PutsExactlyTheNeededLibraryClassesIntoTheProjectFolder()
        {
            string projectDir = CopyProject();

            string output = Run(projectDir, LibraryJar);

            Assert.Contains("Copy com/acme/util/Strings.class (0.", output);
            using (ZipFile jar = new ZipFile(LibraryJar))
            {
                foreach (string name in new[] { "com/acme/util/Strings.class", "com/acme/util/Helper.class", "com/acme/io/Reader.class" })
                {
                    using (MemoryStream expected = new MemoryStream())
                    {
                        jar.GetInputStream(jar.GetEntry(name)).CopyTo(expected);
                        // Each copied class must equal its jar entry byte for byte.
                        Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(projectDir, name)));
                    }
                }
            }
            // No project class or needed class references Unused, so it must stay behind.
            Assert.False(File.Exists(Path.Combine(projectDir, "com", "acme", "util", "Unused.class")));
        }

        [Fact]
        public void Arguments_FewerThanTwoPrintInvalidArgumentsAndUnpackNothing()
        {
            // The program unpacks into temp/ beside itself, so remove any left from earlier tests;
            // otherwise the check below would not prove this run created nothing.
            string tempDir = Path.Combine(AppContext.BaseDirectory, "temp");
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }

            string output = Run(CopyProject());

            Assert.Contains("Invalid arguments", output);
            Assert.False(Directory.Exists(tempDir));
        }

        [Fact]
        public void ConstantPool_LongAndDoubleSlotsKeepLaterClassesAndUnknownAndSelfReferencesAreNotListed()
        {
            // Helper's pool: java/lang/Object, a long, a double, java/lang/String, Helper itself, java/lang/Class, then com/acme/util/Deep.
            string output = Run(CopyProject(), LibraryJar);

            // The match runs on into the next "Parsing", so any further dependency line for Helper
            // fails it.
            Assert.Contains("Parsing com/acme/util/Helper ---\n  com/acme/util/Helper requires the following classes ---\n    Depends on: com/acme/util/Deep *\n\nParsing", output);
        }

        [Fact]
        public void Unpack_SkipsAJarEntryThatWouldLandOutsideTemp()
        {
            string jarPath = Path.Combine(_tempDir, "evil.jar");
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(jarPath)))
            {
                zip.PutNextEntry(new ZipEntry("../evil.class"));
                zip.Write(new byte[] { 0xCA, 0xFE, 0xBA, 0xBE });
            }

            string output = Run(CopyProject(), jarPath);

            Assert.Contains("Skipping entry outside", output);
            // "../evil.class" resolved against temp/ would land directly in the program's own
            // directory.
            Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "evil.class")));
        }
    }
}

/*
 * Drives the built installer end to end: each test runs stubs/windows-host.sh with HOME, temp and
 * MONO_REGISTRY_PATH pointed into a fresh folder. It then checks the copied icons, the uninstall
 * entry as Mono stores it in values.xml files, the emptied temp folder and the installer's log.
 * Faults are staged before a run by putting files where a folder must be created or renamed, or by
 * shadowing 7zz on PATH. Every run must exit 0, even when the install fails, so failure shows only
 * in what is left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GrapeCity.Installers.C1ImageLibraryInstaller.Tests
{
    /// <summary>
    /// Runs the built installer as a user does, through stubs/windows-host.sh, in a throwaway HOME,
    /// temp folder and Mono registry, and reads what it put down.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Assumes the test binaries sit five folders below the repository root, as in
        /// tests/&lt;project&gt;/bin/&lt;config&gt;/&lt;framework&gt;.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        const string UninstallKey = "microsoft/windows/currentversion/uninstall";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, which
        /// Dispose removes again.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid());

        string Registry { get { return Path.Combine(home, "registry"); } }
        /// <summary>
        /// The default entry lies under wow6432node, where the installer registers when
        /// PROCESSOR_IDENTIFIER is unset.
        /// </summary>
        string Entry { get { return EntryUnder("software/wow6432node"); } }
        /// <summary>
        /// The setup stub copies into Personal\Icon Library, and under Mono on Linux the Personal
        /// folder is HOME.
        /// </summary>
        string Installed { get { return Path.Combine(home, "Icon Library"); } }
        /// <summary>
        /// Read anew on each use, so it holds the lines of every run so far.
        /// </summary>
        string Log { get { return File.ReadAllText(Path.Combine(home, "C1ImageLibraryInstaller.log")); } }

        public InstallerTests()
        {
            // Made up front so tests can check that the installer leaves it empty.
            Directory.CreateDirectory(Path.Combine(home, "temp"));
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        string EntryUnder(string software)
        {
            return Path.Combine(Registry, "LocalMachine", software, UninstallKey, "iconlibrary");
        }

        void Run(string args = "", string processor = null, string path = null)
        {
            // Arguments are appended unquoted, so "-u" reaches the script as it is.
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs/windows-host.sh") + "\" " + args) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["temp"] = Path.Combine(home, "temp");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            // Removed so a value from the machine running the tests can't choose the registry
            // branch; only the processor argument sets it.
            info.EnvironmentVariables.Remove("PROCESSOR_IDENTIFIER");
            if (path != null)
            {
                // Prepended so a fake 7zz in the given folder is found before the real one.
                info.EnvironmentVariables["PATH"] = path + ":" + info.EnvironmentVariables["PATH"];
            }
            if (processor != null)
            {
                info.EnvironmentVariables["PROCESSOR_IDENTIFIER"] = processor;
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                // The installer exits 0 even when setup or unzip fails, so the tests judge the
                // outcome by files and keys.
                Assert.Equal(0, process.ExitCode);
            }
        }

        void PutDownEntry(string version)
        {
            Directory.CreateDirectory(Entry);
            // Written in the form the Mono registry reads, with an extra Comments value that a
            // fresh registration does not write.
            new XElement("values",
                Value("DisplayName", "string", "Icon Library"),
                Value("DisplayVersion", "string", version),
                Value("Publisher", "string", "GrapeCity"),
                Value("Comments", "string", "left by an earlier install")).Save(Path.Combine(Entry, "values.xml"));
        }

        static XElement Value(string name, string type, string value)
        {
            return new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value);
        }

        string[] Values(string key)
        {
            // Each value becomes "name type data", e.g. "DisplayVersion string 1.0.10", sorted so
            // comparisons ignore file order.
            return XDocument.Load(Path.Combine(key, "values.xml")).Root.Elements("value")
                .Select(v => v.Attribute("name").Value + " " + v.Attribute("type").Value + " " + v.Value).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void InstallPutsTheIconsInPlaceAndRegistersTheProduct()
        {
            Run();
            Assert.Equal(new[] { "blank-16.png", "blank-32.png" }, Directory.GetFiles(Installed).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[]
            {
                "DisplayName string Icon Library",
                "DisplayVersion string 1.0.10",
                "EstimatedSize int 16",
                @"InstallLocation expand %USERPROFILE%\Documents\Icon Library",
                "Publisher string GrapeCity",
            }, Values(Entry));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(home, "temp")));
            Assert.Contains("Iconlibrary not present in machine", Log);
        }

        [Fact]
        public void InstallSkipsTheSameVersion()
        {
            Run();
            // The folder goes but the entry stays, so a reinstall would show up as a recreated
            // folder.
            Directory.Delete(Installed, true);
            Run();
            Assert.False(Directory.Exists(Installed));
            Assert.Contains("Instaled version is greater or equal to currentversion", Log);
        }

        [Fact]
        public void InstallReplacesAnOlderVersionComparedAsNumbers()
        {
            // Compared as text, "1.0.9" sorts after "1.0.10"; only a numeric compare, 9 < 10, sees
            // it as older and reinstalls.
            PutDownEntry("1.0.9");
            Run();
            Assert.True(Directory.Exists(Installed));
            Assert.Contains("DisplayVersion string 1.0.10", Values(Entry));
            // The old key is replaced, not merged, so the leftover Comments value must be gone.
            Assert.DoesNotContain(Values(Entry), v => v.StartsWith("Comments"));
            Assert.Contains("Instaled version is less than currentversion", Log);
        }

        [Fact]
        public void InstallRegistersNothingWhenTheSetupProgramFails()
        {
            // A file holding the name makes the setup stub's CreateDirectory fail, so it exits
            // with an error.
            File.WriteAllText(Installed, "in the way");
            Run();
            Assert.False(Directory.Exists(Entry));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(home, "temp")));
        }

        [Fact]
        public void InstallRegistersNothingWhenTheUnzipFails()
        {
            // The fake runs the real 7zz, so files are still unpacked, but exits with 2; the
            // installer must act on the code, not on the files.
            File.WriteAllText(Path.Combine(home, "7zz"), "#!/bin/sh\n/usr/bin/7zz \"$@\"\nexit 2\n");
            Process.Start("chmod", "+x \"" + Path.Combine(home, "7zz") + "\"").WaitForExit();
            Run(path: home);
            Assert.False(Directory.Exists(Installed));
            Assert.False(Directory.Exists(Entry));
        }

        [Fact]
        public void InstallOnA32BitMachineRegistersOutsideWow6432Node()
        {
            // This x86 processor string makes the installer treat the machine as 32-bit.
            Run(processor: "x86 Family 6 Model 8 Stepping 10, GenuineIntel");
            Assert.True(File.Exists(Path.Combine(EntryUnder("software"), "values.xml")));
            Assert.False(Directory.Exists(Entry));
        }

        [Fact]
        public void UninstallRemovesTheInstalledFolderAndItsEntry()
        {
            Run();
            Run("-u");
            Assert.False(Directory.Exists(Installed));
            Assert.False(Directory.Exists(Installed + ".uninstalling"));
            Assert.False(Directory.Exists(Entry));
            // Uninstall renames the folder first and then deletes the renamed copy, as the log
            // line shows.
            Assert.Contains("Deleted Directory :" + Installed + ".uninstalling", Log);
        }

        [Fact]
        public void UninstallKeepsFolderAndEntryWhenTheRenameFails()
        {
            Run();
            // A file at the rename target blocks the rename, so uninstall must stop before
            // deleting anything.
            File.WriteAllText(Installed + ".uninstalling", "in the way");
            Run("-u");
            Assert.True(File.Exists(Path.Combine(Installed, "blank-16.png")));
            Assert.True(File.Exists(Path.Combine(Entry, "values.xml")));
            Assert.Contains("Error In Renaming directory", Log);
        }
    }
}

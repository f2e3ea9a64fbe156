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
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        const string UninstallKey = "microsoft/windows/currentversion/uninstall";
        readonly string home = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid());

        string Registry { get { return Path.Combine(home, "registry"); } }
        string Entry { get { return EntryUnder("software/wow6432node"); } }
        string Installed { get { return Path.Combine(home, "Icon Library"); } }
        string Log { get { return File.ReadAllText(Path.Combine(home, "C1ImageLibraryInstaller.log")); } }

        public InstallerTests()
        {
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

        void Run(string args = "", string processor = null)
        {
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs/windows-host.sh") + "\" " + args) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["temp"] = Path.Combine(home, "temp");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables.Remove("PROCESSOR_IDENTIFIER");
            if (processor != null)
            {
                info.EnvironmentVariables["PROCESSOR_IDENTIFIER"] = processor;
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        void PutDownInstall(string version)
        {
            Directory.CreateDirectory(Installed);
            File.WriteAllText(Path.Combine(Installed, "icon.png"), "");
            Directory.CreateDirectory(Entry);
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

        [Fact]
        public void UninstallRemovesTheInstalledFolderAndItsEntry()
        {
            PutDownInstall("1.0.10");
            Run("-u");
            Assert.False(Directory.Exists(Installed));
            Assert.False(Directory.Exists(Installed + ".uninstalling"));
            Assert.False(Directory.Exists(Entry));
            Assert.Contains("Deleted Directory :" + Installed + ".uninstalling", Log);
        }

        [Fact]
        public void UninstallKeepsFolderAndEntryWhenTheRenameFails()
        {
            PutDownInstall("1.0.10");
            File.WriteAllText(Installed + ".uninstalling", "in the way");
            Run("-u");
            Assert.True(File.Exists(Path.Combine(Installed, "icon.png")));
            Assert.True(File.Exists(Path.Combine(Entry, "values.xml")));
            Assert.Contains("Error In Renaming directory", Log);
        }
    }
}

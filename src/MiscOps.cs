/*
 * Reads the embedded product XML and the Windows registry to decide whether the icon library
 * should be installed. It also carries out the folder renames, deletions and registry removal used
 * when uninstalling. GetProductXml must run before any method that reads Global.ProductXml,
 * because they dereference it directly: IsInstallable and DeleteRegEntries call it themselves,
 * while BackUpFolders and DeleteBackUpDirs rely on a caller having done so. GetGCInstalls scans
 * the uninstall keys once and caches the result in Global.GCContainers, which IsInstallable then
 * filters by the product's DisplayName. Each step reports through AddToLog, which grows
 * Global.InstallLog in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrapeCity.Installers.C1ImageLibraryInstaller.Variables;
using System.Xml.Linq;
using System.Reflection;
using System.IO;
using Microsoft.Win32;

namespace GrapeCity.Installers.C1ImageLibraryInstaller
{
    static class MiscOps
    {
        internal static void AddToLog(string subject, string msg)
        {
            // Appends a line break and then "subject :msg", so AddToLog("From", "C:\A") adds "From
            // :C:\A". While InstallLog is still null, the concatenation treats it as empty, so the
            // log begins with a blank line.
            Global.InstallLog = Global.InstallLog + Environment.NewLine + string.Format("{0} :{1}", subject, msg);
        }
        internal static string GetPgmFiles()
        {
            // When CheckIf64 reports a 64-bit machine, the 32-bit folder from ProgramFiles(x86) is
            // returned instead.
            if (!CheckIf64())
            {
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
            return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        }
        internal static bool CheckIf64()
        {
            bool is64 = false;
            // The first processor's Identifier value decides the result: text containing "x86"
            // gives false and anything else gives true. If the key or the value is absent, this
            // throws instead of returning.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", false))
            {
                string identifier = key.GetValue("Identifier").ToString();
                if (identifier.Contains("x86"))
                {
                    is64 = false;
                }
                else
                { is64 = true; }
            }

            return is64;
        }
        public static string GetDecodedBase(string baseName)
        {
            // Maps the base attribute of a DeleteableDir element to a folder. Any other name gives
            // an empty string, so Path.Combine later leaves the val path relative.
            switch (baseName)
            {
                case "MyDocuments":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                case "PgmFls":
                    return MiscOps.GetPgmFiles();
                default:
                    return "";
            }
        }
        internal static void GetProductXml()
        {
            // Loads the embedded Product.xml only once, and later calls reuse Global.ProductXml.
            // If the resource is not found, the property stays null.
            if (Global.ProductXml == null)
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GrapeCity.Installers.C1ImageLibraryInstaller.Product.xml");

                if (stream != null)
                {
                    StreamReader reader = new StreamReader(stream);
                    Global.ProductXml = XDocument.Load(reader);
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Renames each DeleteableDir from its val path to its newval path, or in the opposite
        /// direction when revert is true. The first failed move returns false, which leaves earlier
        /// moves done and later elements untouched; Main then calls this with revert set to move
        /// them back.
        /// </summary>
        internal static bool BackUpFolders(bool revert = false)
        {
            IEnumerable<XElement> elems;
            // Only DeleteableDir elements under the first Product element are used.
            elems = Global.ProductXml.Root.Descendants("Product").FirstOrDefault().Descendants("DeleteableDir");

            if (elems != null && elems.Count() > 0)
            {
                foreach (XElement elem in elems)
                {
                    string basedir = "", dir = "", newdir = "";
                    basedir = MiscOps.GetDecodedBase(elem.Attribute("base").Value);
                    if (!revert)
                    {
                        dir = Path.Combine(basedir, elem.Attribute("val").Value);
                        newdir = Path.Combine(basedir, elem.Attribute("newval").Value);
                    }
                    else
                    {
                        dir = Path.Combine(basedir, elem.Attribute("newval").Value);
                        newdir = Path.Combine(basedir, elem.Attribute("val").Value);
                    }
                    try
                    {
                        // Both paths must be absolute, so an entry whose base decodes to empty and
                        // whose val is relative is skipped. A missing source directory is also
                        // skipped and counts as success.
                        if (Path.IsPathRooted(dir) && Path.IsPathRooted(newdir) && Directory.Exists(dir))
                        {
                            Directory.Move(dir, newdir);
                            AddToLog("Renamed Directory", "");
                            AddToLog("From", dir);
                            AddToLog("To", newdir);
                        }
                    }
                    catch (Exception e)
                    {
                        AddToLog("Error In Renaming directory", "");
                        AddToLog("Exception", e.Message);
                        AddToLog("From", dir);
                        AddToLog("To", newdir);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Removes each newval directory recursively. A failure is logged and the loop goes on with
        /// the next element, and no result reaches the caller.
        /// </summary>
        internal static void DeleteBackUpDirs()
        {
            IEnumerable<XElement> elems = null;
            elems = Global.ProductXml.Root.Descendants("Product").FirstOrDefault().Descendants("DeleteableDir");

            if (elems != null && elems.Count() > 0)
            {
                foreach (XElement elem in elems)
                {
                    ///Only delete newval folder
                    string basedir = MiscOps.GetDecodedBase(elem.Attribute("base").Value);
                    string newdir = Path.Combine(basedir, elem.Attribute("newval").Value);
                    try
                    {
                        Directory.Delete(newdir, true);
                        AddToLog("Deleted Directory", newdir);
                    }
                    catch (Exception e)
                    {
                        AddToLog("Error in Deleting Directory", newdir);
                        AddToLog("Error", e.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when no registry entry has the product's DisplayName, or when the installed
        /// DisplayVersion is lower than the one in Product.xml. For example, installed 1.0.2
        /// against 1.1 compares lower and allows installing, while installed 1.1 against 1.1 does
        /// not.
        /// </summary>
        internal static bool IsInstallable()
        {
            MiscOps.GetProductXml();
            MiscOps.GetGCInstalls();
            // Name and version come from the Key elements named DisplayName and DisplayVersion in
            // the first ControlRegistry, the same values MakeRegistryEntries writes into the
            // uninstall key.
            var nameKey = Global.ProductXml.Root.Descendants("Product").FirstOrDefault().Descendants("ControlRegistry").FirstOrDefault().Descendants("Key").Where(k => k.Attribute("name").Value == "DisplayName").FirstOrDefault();
            string productName = nameKey.Attribute("value").Value;

            var versionKey = Global.ProductXml.Root.Descendants("Product").FirstOrDefault().Descendants("ControlRegistry").FirstOrDefault().Descendants("Key").Where(k => k.Attribute("name").Value == "DisplayVersion").FirstOrDefault();
            string currentVersion = versionKey.Attribute("value").Value;

            var installs = Global.GCContainers.Where(g => g.ProductName == productName);
            if (installs == null || installs.Count() == 0)
            {
                AddToLog("Iconlibrary not present in machine", "");
                return true;
            }
            // Only the first matching entry is compared. The Version constructor needs at least
            // major.minor, so a single number or a null DisplayVersion throws here.
            Version instver = new Version(installs.FirstOrDefault().Version);
            AddToLog("Iconlibrary Already Installed. Version ", instver.ToString());
            Version checkver = new Version(currentVersion);
            AddToLog("Current Version ", checkver.ToString());
            if (instver < checkver)
            {
                AddToLog("Instaled version is less than currentversion", "");
                return true;
            }
            else
            {
                AddToLog("Instaled version is greater or equal to currentversion", "");
                return false;
            }

        }
        /// <summary>
        /// Builds the cached list of uninstall entries whose Publisher contains "GrapeCity", from
        /// the current user's hive first and then from the local machine's. Each hive has its own
        /// try block, so an error in one is logged and the other is still scanned. Once the list
        /// exists, later calls return it without reading the registry again.
        /// </summary>
        internal static List<GrapeCityContainer> GetGCInstalls()
        {
            if (Global.GCContainers == null)
            {
                Global.GCContainers = new List<GrapeCityContainer>();
                RegistryKey key;
                string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                // Only the local machine scan uses the Wow6432Node path on 64-bit machines.
                if (CheckIf64())
                {
                    regPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                }
                try
                {
                    key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    foreach (string productKeyName in key.GetSubKeyNames())
                    {
                        RegistryKey productKey = key.OpenSubKey(productKeyName);
                        var publisher = productKey.GetValue("Publisher") as string;

                        if (publisher != null && publisher.Contains("GrapeCity"))
                        {
                            Global.GCContainers.Add(new GrapeCityContainer() { ProductName = productKey.GetValue("DisplayName") as string, Version = productKey.GetValue("DisplayVersion") as string });

                        }
                        productKey.Close();
                    }
                    key.Close();
                }
                catch (Exception e)
                {
                    AddToLog("Error Searching Registry", @"Current User");
                    AddToLog("Error Searching Registry", e.Message);
                }
                try
                {
                    key = Registry.LocalMachine.OpenSubKey(regPath);
                    foreach (string productKeyName in key.GetSubKeyNames())
                    {
                        RegistryKey productKey = key.OpenSubKey(productKeyName);
                        var publisher = productKey.GetValue("Publisher") as string;

                        if (publisher != null && publisher.Contains("GrapeCity"))
                        {
                            Global.GCContainers.Add(new GrapeCityContainer() { ProductName = productKey.GetValue("DisplayName") as string, Version = productKey.GetValue("DisplayVersion") as string });
                        }
                        productKey.Close();
                    }
                    key.Close();
                }
                catch (Exception e)
                {
                    AddToLog("Error Searching Registry", "Local Machine");
                    AddToLog("Error", e.Message);
                }
            }
            return Global.GCContainers;
        }

        /// <summary>
        /// Deletes the product's uninstall key, named by the ControlPanelEntry attribute, from the
        /// local machine hive. Any error, including a key that does not exist, is logged and
        /// swallowed.
        /// </summary>
        internal static void DeleteRegEntries()
        {
            MiscOps.GetProductXml();
            try
            {

                if (Global.ProductXml.Descendants("Product") != null && Global.ProductXml.Descendants("Product").Count() > 0)
                {
                    XElement prd = Global.ProductXml.Descendants("Product").FirstOrDefault();
                    XElement controlReg = prd.Descendants("ControlRegistry").FirstOrDefault();
                    // This builds the same path MakeRegistryEntries writes to, so both methods
                    // address the same key.
                    string regPath = CheckIf64() ? @"SOFTWARE\Wow6432Node" : "SOFTWARE";
                    regPath += @"\Microsoft\Windows\CurrentVersion\Uninstall";
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true);

                    if (key != null)
                    {
                        key.DeleteSubKeyTree(controlReg.Attribute("ControlPanelEntry").Value);
                    }

                }
            }
            catch (Exception e)
            {
                AddToLog("Error In Deleting Reg", e.Message);
            }

        }
    }
}

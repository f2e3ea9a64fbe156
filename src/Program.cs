/*
 * Installs the icon library from resources embedded in the executable, or removes it when any
 * argument starts with "-u". Installing runs only if MiscOps.IsInstallable allows it: a GUID-named
 * folder is made under %temp%, the bundled 7-Zip tool and the icon archive are written there, and
 * the archive is unpacked. The unpacked C1ZipDecryptor.exe is then run with "-default", and the
 * uninstall registry entry is written only when every step succeeded. Results pass between steps
 * through the static flags _unzipsuccess and _runsuccess. The temporary folder is deleted whatever
 * happened, and the collected log is written at the end of either path.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using GrapeCity.Installers.C1ImageLibraryInstaller.Variables;
using System.Diagnostics;

namespace GrapeCity.Installers.C1ImageLibraryInstaller
{
    class Program
    {
        ///This program inted to copy ICONS to machine
        static private bool _unzipsuccess = false;
        /// <summary>
        /// Set by RunExe and its event handlers from the decryptor's exit code, and read by Main
        /// right after RunExe returns; _unzipsuccess does the same for Unzip.
        /// </summary>
        static private bool _runsuccess = false;
        /// <summary>
        /// Set by ReadArguments when any argument begins with "-u", such as "-uninstall".
        /// </summary>
        private static bool _uninstall = false;
        static void Main(string[] args)
        {
            ReadArguments(args);
            // Loaded here because the uninstall path reaches BackUpFolders, which reads
            // Global.ProductXml without loading it.
            MiscOps.GetProductXml();
            //Find if icon exe of proper version exists 
            if (!_uninstall)
            {

                bool installable = MiscOps.IsInstallable();
                if (installable)
                {
                    //Processed to install 
                    string locstr = "";
                    // locstr is set even when creation fails, so the cleanup below still has a
                    // path.
                    bool tempisthere = CreateTempLoc(out locstr);
                    //Extratec zip to temp location
                    bool is7zipExtracted = tempisthere && ExtractResourceByName(locstr, "GrapeCity.Installers.C1ImageLibraryInstaller._7zip.7za.exe", "7zip.exe");
                    bool isIconsExtracted = is7zipExtracted && ExtractResourceByName(locstr, "GrapeCity.Installers.C1ImageLibraryInstaller.Product.C1Imagery-Icons.7z", "Icons.7z");
                    if (tempisthere && is7zipExtracted && isIconsExtracted)
                    {
                        Unzip(Path.Combine(locstr, "Icons.7z"), locstr, Path.Combine(locstr, "7zip.exe"));
                        if (_unzipsuccess)
                        {
                            // C1ZipDecryptor.exe must be among the files unpacked from Icons.7z.
                            // If it is absent, RunExe does nothing, _runsuccess stays false and no
                            // registry entry is made.
                            RunExe(Path.Combine(locstr, "C1ZipDecryptor.exe"), "-default");
                            if (_runsuccess)
                            {
                                MakeRegistryEntries();
                            }
                        }
                    }
                    try
                    {
                        // Any failure here is ignored, including a folder that was never created.
                        Directory.Delete(locstr, true);
                    }
                    catch { }
                }
            }
            else
            {
                ///Remove This Version
                if(!MiscOps.BackUpFolders(false))
                {
                    // After a failed rename, each newval folder that exists is moved back to its
                    // val name, and the registry entry is kept.
                    MiscOps.BackUpFolders(true);///Revert the move appropriate
                }
                else
                {
                    // The renamed folders are deleted and the uninstall key removed only after
                    // every rename has succeeded.
                    MiscOps.DeleteBackUpDirs();///Delete the backupdirectory
                    MiscOps.DeleteRegEntries();///Remove registry entries

                }
            }
            WriteLog();
        }

        private static void ReadArguments(string[] args)
        {
            for (int counter = 0; counter < args.Length; counter++)
            {
                if (args[counter].StartsWith("-u"))
                {
                    _uninstall = true;
                }
            }
        }
        private static void WriteLog()
        {
            string locOfLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "C1ImageLibraryInstaller.log");
            File.WriteAllText(locOfLog, Global.InstallLog, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Recreates the product's uninstall key from the first ControlRegistry element in
        /// Product.xml: an existing key of that name is deleted with its subkeys, a fresh one is
        /// created, and each Key element becomes a value. It reads the resource again and does not
        /// use Global.ProductXml.
        /// </summary>
        private static void MakeRegistryEntries()
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GrapeCity.Installers.C1ImageLibraryInstaller.Product.xml");
            if (stream != null)
            {
                StreamReader reader = new StreamReader(stream);
                XDocument doc = XDocument.Load(reader);
                reader.Close();
                XElement controlReg = doc.Root.Descendants("ControlRegistry").FirstOrDefault();
                string regPath = CheckIf64() ? @"SOFTWARE\Wow6432Node" : "SOFTWARE";
                regPath += @"\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true);
                if (key != null)
                {
                    string regentry = controlReg.Attribute("ControlPanelEntry").Value;
                    RegistryKey entry = key.OpenSubKey(regentry);
                    if (entry != null)
                    {
                        entry.Close();
                        key.DeleteSubKeyTree(regentry);
                    }
                    key.CreateSubKey(regentry).Close();
                    RegistryKey entry2 = key.OpenSubKey(regentry, true);

                    if (controlReg.Descendants("Key") != null && controlReg.Descendants("Key").Count() > 0)
                    {
                        foreach (XElement elem in controlReg.Descendants("Key"))
                        {
                            // The type attribute chooses the registry kind: "string" gives a plain
                            // string, "stringx" an expandable string, and "word" a DWORD parsed as
                            // hexadecimal, so "10" is stored as 16 and "FF" as 255. Any other type
                            // is skipped without error.
                            switch (elem.Attribute("type").Value)
                            {
                                case "string":
                                    entry2.SetValue(elem.Attribute("name").Value, elem.Attribute("value").Value, RegistryValueKind.String);
                                    break;
                                case "stringx":
                                    entry2.SetValue(elem.Attribute("name").Value, elem.Attribute("value").Value, RegistryValueKind.ExpandString);
                                    break;
                                case "word":
                                    entry2.SetValue(elem.Attribute("name").Value, Convert.ToInt32(elem.Attribute("value").Value, 16), RegistryValueKind.DWord);
                                    break;
                            }
                        }
                    }
                    entry2.Close();
                    key.Close();
                }
            }
        }
        static bool CheckIf64()
        {
            bool is64 = false;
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
        /// <summary>
        /// Starts exe with args and blocks until it ends, and _runsuccess becomes true only for
        /// exit code 0. When the file does not exist, nothing runs and the flag keeps its earlier
        /// value.
        /// </summary>
        static void RunExe(string exe, string args)
        {

            if (File.Exists(exe))
            {
                Process exeprocess = new Process();
                // Exited is raised only when EnableRaisingEvents is set. It can run after WaitForExit
                // returns, so the exit code is read again after the wait.
                exeprocess.EnableRaisingEvents = true;
                exeprocess.Exited += new EventHandler(exeprocess_Exited);
                exeprocess.ErrorDataReceived += new DataReceivedEventHandler(exeprocess_ErrorDataReceived);
                ProcessStartInfo exeprocessinfo = new ProcessStartInfo();
                exeprocessinfo.FileName = exe;
                exeprocessinfo.Arguments = args;
                exeprocess.StartInfo = exeprocessinfo;
                exeprocess.Start();
                exeprocess.WaitForExit();
                _runsuccess = exeprocess.ExitCode == 0;

            }
        }

        static void exeprocess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            _runsuccess = false;
        }

        static void exeprocess_Exited(object sender, EventArgs e)
        {
            _runsuccess = ((Process)sender).ExitCode == 0;
        }

        /// <summary>
        /// Runs the 7-Zip x command to extract zipFile into outputFolder, keeping its folder
        /// structure, with no visible window. The exit code sets _unzipsuccess, and nothing happens
        /// if zipFile is missing.
        /// </summary>
        static void Unzip(string zipFile, string outputFolder, string sevenZipExe)
        {
            if (File.Exists(zipFile))
            {
                Process process = new Process();
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);
                process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = sevenZipExe;
                // For zipFile C:\T\Icons.7z and outputFolder C:\T this gives: x "C:\T\Icons.7z"
                // -o"C:\T", with no space after -o.
                processInfo.Arguments = "x \"" + zipFile + "\" -o\"" + outputFolder + "\"";
                process.StartInfo = processInfo;
                // These settings go on the ProcessStartInfo object already assigned to StartInfo,
                // so they still apply when Start is called.
                processInfo.CreateNoWindow = true;
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                process.WaitForExit();
                _unzipsuccess = process.ExitCode == 0;
            }
        }

        static void process_Exited(object sender, EventArgs e)
        {
            _unzipsuccess = ((Process)sender).ExitCode == 0;
        }
        static void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            _unzipsuccess = false;
        }
        static bool CreateTempLoc(out string loc)
        {
            // A new GUID name keeps each run's folder apart from earlier runs and from other files
            // in %temp%.
            string locstr = Path.Combine(Environment.GetEnvironmentVariable("temp"), Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(locstr);
                loc = locstr;
                return true;
            }
            catch
            {
                loc = locstr;
                return false;
            }
        }
        /// <summary>
        /// Copies an embedded resource to a file in dir, named outputName or, when that is empty,
        /// the resource name. An existing file is deleted first, and a failed delete returns false.
        /// isok turns false only through a caught exception, so a resource that is not found or a
        /// dir that does not exist returns true with nothing written.
        /// </summary>
        static internal bool ExtractResourceByName(string dir, string resourceName, string outputName = "")
        {
            bool isok = true;
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            string outputPath = string.IsNullOrEmpty(outputName) ? Path.Combine(dir, resourceName) : Path.Combine(dir, outputName);
            if (stream != null)
            {
                FileStream writer = null;
                try
                {
                    if (Directory.Exists(dir))
                    {
                        if (File.Exists(outputPath))
                        {
                            try
                            {
                                File.Delete(outputPath);
                            }
                            catch { return false; }
                        }
                        writer = new FileStream(outputPath, System.IO.FileMode.Create);
                        int Length = 8192;
                        int bytesRead = 0;
                        Byte[] buffer;
                        buffer = new Byte[Length];
                        do
                        {
                            // Copies in 8192-byte chunks, and the loop ends after the first read
                            // that returns fewer bytes than the buffer holds.
                            bytesRead = stream.Read(buffer, 0, Length);

                            // write the required bytes
                            if (bytesRead > 0) writer.Write(buffer, 0, bytesRead);
                        }
                        while (bytesRead == Length);

                        if (writer != null)
                        {
                            writer.Close();
                            writer = null;
                        }
                    }
                }
                catch (Exception)
                {
                    // Closes the half-written file so its handle is released before returning
                    // false.
                    if (writer != null)
                    {
                        writer.Close();
                    }
                    isok = false;
                }
            }
            stream = null;
            return isok;
        }

    }
}

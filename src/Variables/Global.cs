/*
 * Holds state shared by every step: the loaded product XML, the growing log text and the cached
 * list of installed products.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace GrapeCity.Installers.C1ImageLibraryInstaller.Variables
{
    static class Global
    {
        internal static XDocument ProductXml { get; set; }
        internal static string InstallLog { get; set; }
        internal static List<GrapeCityContainer> GCContainers { get; set; }
    }
}

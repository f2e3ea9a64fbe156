/*
 * Holds one installed product's display name and version, read from a registry uninstall entry.
 */
using System;

namespace GrapeCity.Installers.C1ImageLibraryInstaller
{
    class GrapeCityContainer
    {
        internal string ProductName
        {
            get;
            set;
        }

        internal string Version
        {
            get;
            set;
        }
    }
}

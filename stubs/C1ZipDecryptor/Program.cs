// Stand-in for the maker's setup program, which can't be had. The installer unpacks it from the icon archive and
// runs it with -default; it then copies the icons unpacked beside it into Documents\Icon Library, the folder that
// Product.xml's DeleteableDir names. With any other argument it changes nothing and exits 1. It decodes nothing.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || args[0] != "-default")
        {
            return 1;
        }
        string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Icon Library");
        Directory.CreateDirectory(installed);
        foreach (string icon in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.png"))
        {
            File.Copy(icon, Path.Combine(installed, Path.GetFileName(icon)), true);
        }
        return 0;
    }
}

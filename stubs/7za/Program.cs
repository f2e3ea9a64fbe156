// Stand-in for 7-Zip's Windows console, 7za.exe, which can't run here. The installer bundles it and runs it as
// x "archive" -o"folder"; it hands the same arguments on to Debian's 7-Zip, 7zz, waits, and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var info = new ProcessStartInfo("7zz", string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}

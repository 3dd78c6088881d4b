// Stand-in for the software update's installer (ES2Installer.exe in the update zip). The update
// starts it with two quoted arguments, the package (EasySense2.msi beside it) and the running
// program. It installs nothing: it prints its arguments and writes them to ES2Installer.ran in
// the package's folder, which proves that it ran.
using System;
using System.IO;

static class ES2Installer
{
    static void Main(string[] Args)
    {
        string Ran = "ES2Installer stand-in ran with: " + string.Join(" | ", Args);
        Console.WriteLine(Ran);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Args[0])), "ES2Installer.ran"), Ran + "\n");
    }
}

// Stand-in for Rhino 8's package manager Yak.exe (part of the host, which is not rebuilt). It
// answers the two calls the installer makes: "install --source=<folder> <name> <version>" unpacks
// <name>-<version>-*.yak from that folder into the user's Rhino 8 package folder, and
// "uninstall <name>" removes the package's folder.
using System;
using System.IO;
using System.IO.Compression;

namespace Yak
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 4 && args[0] == "install" && args[1].StartsWith("--source=", StringComparison.Ordinal))
                {
                    string[] packages = Directory.GetFiles(args[1].Substring("--source=".Length), args[2] + "-" + args[3] + "-*.yak");
                    if (packages.Length == 0)
                    {
                        Console.Error.WriteLine("Error: " + args[2] + " " + args[3] + " not found in source.");
                        return 1;
                    }
                    ZipFile.ExtractToDirectory(packages[0], Path.Combine(PackageFolder(args[2]), args[3]));
                    Console.WriteLine("Successfully installed " + args[2] + " (" + args[3] + ")");
                    return 0;
                }
                if (args.Length == 2 && args[0] == "uninstall")
                {
                    if (!Directory.Exists(PackageFolder(args[1])))
                    {
                        Console.Error.WriteLine(args[1] + " is not installed.");
                        return 1;
                    }
                    Directory.Delete(PackageFolder(args[1]), true);
                    Console.WriteLine("Successfully uninstalled " + args[1]);
                    return 0;
                }
                Console.Error.WriteLine("Usage: yak install --source=<folder> <package> <version> | yak uninstall <package>");
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        private static string PackageFolder(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages", "8.0", name);
        }
    }
}

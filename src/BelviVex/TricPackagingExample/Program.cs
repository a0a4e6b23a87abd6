// Example program for TricPackaging: builds a package from the files of a folder as the packing
// machine does, checks it and extracts it (README: "TricPackaging example").
//   TricPackagingExample.exe FOLDER PACKAGE [--unsigned]
namespace IXVIVAN.BelviVex.TricPackagingExample
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using IXVIVAN.BelviVex.TricPackaging.Classes;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The exit code is 2 for wrong usage or nothing to pack, 1 for a failed pack, and 0
            // for success.
            if (args.Length < 2 || args.Length > 3 || (args.Length == 3 && args[2] != "--unsigned"))
            {
                Console.WriteLine("Usage: TricPackagingExample FOLDER PACKAGE [--unsigned]");
                return 2;
            }

            // The trim makes folder.Length + 1 skip exactly the separator. For C:\data\ the part
            // name of C:\data\a\b.txt is a\b.txt.
            var folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            var package = Path.GetFullPath(args[1]);
            // A missing folder is treated like an empty one instead of throwing.
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
            if (files.Length == 0)
            {
                Console.WriteLine("Nothing to pack: the folder '{0}' is empty or missing.", args[0]);
                return 2;
            }

            // The part names are the files' paths relative to the folder.
            var parts = files.OrderBy(file => file, StringComparer.Ordinal)
                .Select(file => new KeyValuePair<string, string>(file.Substring(folder.Length + 1), file)).ToList();
            // "--unsigned" is the only third argument the usage check admits, so exactly two
            // arguments mean a signed package.
            try
            {
                // Compression 0: CompressionOption.Normal.
                new TricPackageCompressor(package, parts).CompressFile(0, new ProgressListener("Packing"), null, signPackage: args.Length == 2);
            }
            catch (Exception exception)
            {
                // The archive is written before it is signed: a failed signature leaves no package.
                File.Delete(package);
                Console.WriteLine("Packing failed, no package built: {0}: {1}", exception.GetType().Name, exception.Message);
                return 1;
            }

            var manager = new TricPackagingManager();
            // The signature check is only reported, not enforced: extraction below goes ahead
            // whatever it returns.
            Console.WriteLine("Built {0} from {1} files; signature valid (CheckArchivePackage): {2}", package, parts.Count, manager.CheckArchivePackage(package));
            // The package is extracted next to itself into a folder named after it without its
            // extension, e.g. out\pkg.zip into out\pkg.
            var destination = Path.Combine(Path.GetDirectoryName(package), Path.GetFileNameWithoutExtension(package));
            manager.Decompress(package, destination, new ProgressListener("Extracting"));
            Console.WriteLine("Extracted into {0}:", destination);
            foreach (var file in Directory.GetFiles(destination, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
            {
                // Dropping the destination and its separator gives names in the same form as the
                // part names.
                Console.WriteLine("  {0} ({1} bytes)", file.Substring(destination.Length + 1), new FileInfo(file).Length);
            }

            return 0;
        }

        private sealed class ProgressListener : IProgressListener
        {
            private readonly string action;

            public ProgressListener(string action)
            {
                this.action = action;
            }

            public void NotifyAboutProgressChanged(double progress)
            {
                // P0 multiplies by 100, so a progress of 0.5 prints as 50 percent in the current
                // culture's format.
                Console.WriteLine("{0}: {1:P0}", action, progress);
            }
        }
    }
}

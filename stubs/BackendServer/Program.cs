// Command line of the backend server stand-in (see BackendServer.cs):
//   BackendServer.exe PORT SHARED_STORAGE_FOLDER [DATA_FILE] [UPLOAD_FOLDER]
// DATA_FILE defaults to stubs/backend-data.json, UPLOAD_FOLDER to "uploads" beside the shared storage.
// Runs until killed.
namespace IXVIVAN.Stubs.BackendServer
{
    using System;
    using System.IO;
    using System.Threading;

    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: BackendServer.exe PORT SHARED_STORAGE_FOLDER [DATA_FILE] [UPLOAD_FOLDER]");
                Environment.Exit(2);
            }

            var dataFile = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "backend-data.json");
            var server = new BackendServer(int.Parse(args[0]), args[1], Path.GetFullPath(dataFile), Path.GetFullPath(args.Length > 3 ? args[3] : Path.Combine(args[1], "..", "uploads")));
            server.Start();
            Console.WriteLine("Backend server stand-in listening on {0} (shared storage {1}, data {2})", server.Address, Path.GetFullPath(args[1]), Path.GetFullPath(dataFile));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

// Stands in for the app's back end: the command-line start of the stand-in server.
//   dotnet run --project stubs/Server -- [--urls http://127.0.0.1:5080] SEEDFILE DATAFILE
// DATAFILE is created from SEEDFILE when it does not exist yet, and rewritten after every change.

namespace Fennorix.Server
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var url = "http://127.0.0.1:5080";
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg == "--urls" && i + 1 < args.Length) url = args[++i];
                else if (arg.StartsWith("--urls=", StringComparison.Ordinal)) url = arg.Substring("--urls=".Length);
                else if (arg == "-h" || arg == "--help") return Usage(0);
                else if (arg.StartsWith("--", StringComparison.Ordinal)) { Console.Error.WriteLine("Unknown option " + arg); return Usage(2); }
                else files.Add(arg);
            }
            if (files.Count != 2) return Usage(2);
            url = url.Split(';')[0];
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1")
            {
                Console.Error.WriteLine("The server listens on http://127.0.0.1:PORT only, not " + url);
                return 2;
            }

            ServerStore store;
            try
            {
                store = ServerStore.Open(files[0], files[1]);
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is Newtonsoft.Json.JsonException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"Cannot open the data ({string.Join(", ", files.Select(Path.GetFullPath))}): {e.Message}");
                return 1;
            }

            var app = ServerHost.Build(store, url, logRequests: true);
            Console.WriteLine($"Fennorix back-end stand-in: data {store.DataFilePath}, listening on {url}");
            await app.RunAsync();
            return 0;
        }

        private static int Usage(int code)
        {
            Console.Error.WriteLine("usage: Server [--urls http://127.0.0.1:PORT] SEEDFILE DATAFILE");
            return code;
        }
    }
}

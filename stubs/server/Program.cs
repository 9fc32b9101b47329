// Stand-in (replacement) of the app's web API server: command-line entry point.
//   dotnet run --project stubs/server -- --port 8080 [--data DIR]
// Serves on http://127.0.0.1:<port>/ until the process is stopped (Ctrl+C or a signal).
using System;
using System.Threading;

namespace ApiServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string dataDir = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string value = a.Contains('=') ? a.Substring(a.IndexOf('=') + 1) : (i + 1 < args.Length ? args[i + 1] : null);
                bool inline = a.Contains('=');
                if (a == "--port" || a.StartsWith("--port="))
                {
                    if (!int.TryParse(value, out port) || port < 0 || port > 65535) return Usage("bad port: " + value);
                    if (!inline) i++;
                }
                else if (a == "--data" || a.StartsWith("--data="))
                {
                    dataDir = value;
                    if (!inline) i++;
                }
                else if (a == "-h" || a == "--help") return Usage(null);
                else return Usage("unknown argument: " + a);
            }

            using var server = new Server(dataDir);
            server.Start(port);
            Console.WriteLine($"Server listening on {server.BaseUrl}/");

            using var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
            return 0;
        }

        private static int Usage(string error)
        {
            if (error != null) Console.Error.WriteLine(error);
            Console.Error.WriteLine("usage: server [--port N] [--data DIR]   (port 0 picks a free one; default 8080)");
            return error == null ? 0 : 2;
        }
    }
}

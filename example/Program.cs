// The example's command line: starts the game for a role with a data folder, then runs script commands
// read from standard input, one a line, printing what each shows.
using System;

namespace WispShovel.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string role = "single", data = "run/demo";
            int seed = 1, port = 2456;
            for (int i = 0; i + 1 < args.Length; i += 2)
                switch (args[i])
                {
                    case "--role": role = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--seed": seed = int.Parse(args[i + 1]); break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    default: System.Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            if (args.Length % 2 != 0 || Array.IndexOf(new[] { "single", "server", "host", "client" }, role) < 0)
            {
                System.Console.Error.WriteLine("usage: --role single|server|host|client --data <folder> [--port <n>] [--seed <n>]");
                return 2;
            }
            Host host;
            try { host = Host.Start(role, data, seed, port); }
            catch (Exception e) when (e is InvalidOperationException || e is System.Net.Sockets.SocketException)
            {
                System.Console.Error.WriteLine(role + ": " + e.Message);
                return 1;
            }
            System.Console.WriteLine("started " + role + " in " + data + " (seed " + seed + ")");
            if (role != "single") System.Console.WriteLine(host.Status());
            // Standard input is read on its own thread, so the game keeps running frames (and serving
            // its peers) while no command is waiting.
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() => { for (string l; (l = System.Console.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                if (!lines.TryTake(out string line)) { host.RunFrames(1); continue; }
                if (line.Trim() == "quit") break;
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                System.Console.WriteLine("> " + line.Trim());
                string shown = host.Execute(line);
                if (shown.Length > 0) System.Console.WriteLine(shown);
                if (host.Stopped) break;
            }
            host.Stop();
            return 0;
        }
    }
}

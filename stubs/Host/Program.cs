// The example host's start: dotnet run --project stubs/Host -- [--root DIR] [--server PORT | --connect 127.0.0.1:PORT]
using System.Collections.Concurrent;
using System.Threading;
using StandIn.Host;

string root = "run";
int server = 0;
string connect = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--root": root = args[i + 1]; break;
        case "--server": server = int.Parse(args[i + 1]); break;
        case "--connect": connect = args[i + 1]; break;
        default: System.Console.Error.WriteLine("usage: Host [--root DIR] [--server PORT | --connect 127.0.0.1:PORT]"); return 2;
    }
}
// Frames run in real time while standard input is read on its own thread; the end of input quits.
// Lines typed during the start run before its first frame.
var lines = new BlockingCollection<string>();
new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
GameHost host = GameHost.Start(root, server, connect, line => { lock (args) System.Console.WriteLine(line); });
// Game time follows the wall clock, as the game's frames do: each pass runs the whole frames that have passed.
var clock = System.Diagnostics.Stopwatch.StartNew();
double ran = 0;
while (!lines.IsCompleted)
{
    while (lines.TryTake(out string line)) { host.Command(line); ran += 0.02; }
    double now = clock.Elapsed.TotalSeconds;
    for (; now - ran >= 0.02; ran += 0.02) host.Run(0.02f);
    Thread.Sleep(10);
}
host.Quit();
return 0;

// The example host's start: dotnet run --project stubs/Host -- [--root DIR] [--server PORT | --connect 127.0.0.1:PORT]
using System;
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
        default: Console.Error.WriteLine("usage: Host [--root DIR] [--server PORT | --connect 127.0.0.1:PORT]"); return 2;
    }
}
GameHost host = GameHost.Start(root, server, connect, Console.WriteLine);
host.Run(1f);
string line;
while ((line = Console.ReadLine()) != null) host.Command(line);
host.Quit();
return 0;

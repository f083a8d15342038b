// Starts the host example: dotnet run --project example [-- script.txt [config-folder]]
// Reads the line script from the file or, without one, from stdin.
using System.IO;

string dir = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "kvastur-example");
using var host = new Host(dir, System.Console.Out);
host.Print();
TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
for (string line; (line = input.ReadLine()) != null;)
    if (!host.Run(line)) break;

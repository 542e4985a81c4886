// Stand-ins for outside servers (see README). Runs one loopback stand-in until Ctrl+C: tsa|seal <port> [user password]
using System;
using System.Threading;
using LordaRen.Services;

if (args.Length < 2 || !int.TryParse(args[1], out int port) || (args[0] != "tsa" && args[0] != "seal"))
{
	Console.Error.WriteLine("usage: tsa|seal <port, 0 for a free one> [user password]");
	return 2;
}
string user = args.Length > 3 ? args[2] : null, password = args.Length > 3 ? args[3] : null;
using LoopbackServer server = args[0] == "tsa" ? new TimeStampServer(port, user, password) : new SealingService(port, user, password);
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
Console.WriteLine("Listening on " + server.Url);
stop.Wait();
return 0;

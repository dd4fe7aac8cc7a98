// Stand-in for the ZenlaRio database server, for running the provider and the server-link
// plug-ins here. It is no ZenlaRio server: SQL runs on SQLite, one file per database alias.
//   mono ZenlaRio.StandIn.exe [--port 16080] [--data ./data] [--plugin ASSEMBLY CLASS SETTINGS]...
// Each --plugin loads a server-link plug-in into the host (see Host).
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenlaRio.StandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 16080;
			string data = "data";
			List<string[]> plugins = new List<string[]>();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					case "--plugin" when i + 3 < args.Length:
						plugins.Add(new[] { args[i + 1], args[i + 2], args[i + 3] });
						i += 2;
						break;
					default:
						Console.Error.WriteLine("usage: ZenlaRio.StandIn.exe [--port N] [--data DIR] [--plugin ASSEMBLY CLASS SETTINGS]...");
						return 2;
				}
			}
			Host host = new Host(data);
			TcpServer server = new TcpServer(host, port);
			server.Start();
			Console.WriteLine("ZenlaRio stand-in listening on 127.0.0.1:" + server.Port + ", data in " + data);
			foreach (string[] plugin in plugins)
				host.Load(plugin[0], plugin[1], plugin[2]);
			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
			stop.WaitOne();
			host.StopAll();
			server.Stop();
			return 0;
		}
	}
}

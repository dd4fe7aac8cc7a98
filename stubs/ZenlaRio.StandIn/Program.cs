// Stand-in for the ZenlaRio database server, for running the provider and the server-link
// plug-ins here. It is no ZenlaRio server: SQL runs on SQLite, one file per database alias.
//   mono ZenlaRio.StandIn.exe [--port 16080] [--data ./data]
using System;
using System.Threading;

namespace ZenlaRio.StandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 16080;
			string data = "data";
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					default:
						Console.Error.WriteLine("usage: ZenlaRio.StandIn.exe [--port N] [--data DIR]");
						return 2;
				}
			}
			TcpServer server = new TcpServer(new Engine(data), port);
			server.Start();
			Console.WriteLine("ZenlaRio stand-in listening on 127.0.0.1:" + server.Port + ", data in " + data);
			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			stop.WaitOne();
			server.Stop();
			return 0;
		}
	}
}

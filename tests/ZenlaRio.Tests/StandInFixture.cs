/*
 * Serves as the xUnit class fixture. Its constructor builds an Engine over a fresh temporary
 * folder and starts a TcpServer on port 0. Tests then read Server.Port to build connection
 * strings. It also gives static helpers for a port with no listener and for running parameterised
 * non-queries. Dispose stops the server.
 */
using System;
using System.IO;
using ZenlaRio.ADOProvider;
using ZenlaRio.StandIn;

namespace ZenlaRio.Tests
{
	/// <summary>
	/// Starts the stand-in server on a free loopback port over a new data folder.
	/// </summary>
	public class StandInFixture : IDisposable
	{
		/// <summary>
		/// The Guid in "N" form gives each fixture instance its own folder name.
		/// </summary>
		public readonly string DataDir = Path.Combine(Path.GetTempPath(), "zenlario-tests-" + Guid.NewGuid().ToString("N"));
		public readonly Engine Engine;
		public readonly TcpServer Server;

		public StandInFixture()
		{
			Engine = new Engine(DataDir);
			// Port 0 lets the server take any free port, which Server.Port reports afterwards.
			Server = new TcpServer(Engine, 0);
			Server.Start();
		}

		public string ConnectionString(string aDatabase, string anExtra = "")
		{
			// With the default empty anExtra, the string ends in a trailing ";".
			return "Port=" + Server.Port + ";Database=" + aDatabase + ";" + anExtra;
		}

		public NxConnection Open(string aDatabase, string anExtra = "")
		{
			NxConnection c = new NxConnection(ConnectionString(aDatabase, anExtra));
			c.Open();
			return c;
		}

		/// <summary>
		/// A loopback port that nothing listens on.
		/// </summary>
		public static int FreePort()
		{
			// Binding to port 0 makes the system choose a free port. Reading it and stopping the
			// listener leaves nothing listening on it.
			System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			probe.Start();
			int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public static int Exec(NxConnection c, string aSql, params object[] someValues)
		{
			NxCommand cmd = new NxCommand(aSql, c);
			for (int i = 0; i < someValues.Length; i++)
				cmd.Parameters.Add("p" + i, someValues[i]);
			return cmd.ExecuteNonQuery();
		}

		public void Dispose()
		{
			Server.Stop();
		}
	}
}

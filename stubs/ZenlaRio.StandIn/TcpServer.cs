// Part of the stand-in for the ZenlaRio server: the TCP front end that NxSimpleTCPDB talks to.
// A request is a 4-byte length and the text "Start=N&Action=...&BufSize=...&...&End=N"; an answer
// is a 4-byte length and that many bytes, or a negative length and an error message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZenlaRio.StandIn
{
	public class TcpServer
	{
		private readonly Engine fEngine;
		private readonly TcpListener fListener;

		public TcpServer(Engine anEngine, int aPort)
		{
			fEngine = anEngine;
			fListener = new TcpListener(IPAddress.Loopback, aPort);
		}

		public int Port
		{
			get { return ((IPEndPoint)fListener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			fListener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = fListener.AcceptTcpClient();
						ThreadPool.QueueUserWorkItem(_ => Serve(client));
					}
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			fListener.Stop();
		}

		private void Serve(TcpClient aClient)
		{
			using (aClient)
			using (NetworkStream stream = aClient.GetStream())
			{
				try
				{
					while (true)
					{
						byte[] len = ReadExactly(stream, 4);
						if (len == null)
							return;
						string request = Encoding.Default.GetString(ReadExactly(stream, BitConverter.ToInt32(len, 0)));
						byte[] answer;
						int length;
						try
						{
							answer = Handle(request);
							length = answer.Length;
						}
						catch (Exception e)
						{
							answer = Encoding.Default.GetBytes(e.Message);
							length = -answer.Length;
						}
						stream.Write(BitConverter.GetBytes(length), 0, 4);
						stream.Write(answer, 0, answer.Length);
					}
				}
				catch (IOException) { }
			}
		}

		private static byte[] ReadExactly(Stream aStream, int aCount)
		{
			byte[] buffer = new byte[aCount];
			int read = 0;
			while (read < aCount)
			{
				int n = aStream.Read(buffer, read, aCount - read);
				if (n <= 0)
					return null;
				read += n;
			}
			return buffer;
		}

		/// <summary>
		/// Runs one request. Codes and ids are answered as 4 bytes; results, records and error
		/// texts as their bytes.
		/// </summary>
		public byte[] Handle(string aRequest)
		{
			string body = aRequest.TrimEnd('\n', '\r');
			body = body.Substring(body.IndexOf('&') + 1);
			body = body.Substring(0, body.LastIndexOf("&End=", StringComparison.Ordinal));
			string action = Take(ref body, "Action");
			int bufSize = int.Parse(Take(ref body, "BufSize"));
			if (action == "CreateConnection")
				return Code(fEngine.CreateConnection(body));

			Dictionary<string, string> args = new Dictionary<string, string>();
			foreach (string pair in body.Split('&'))
			{
				int eq = pair.IndexOf('=');
				if (eq > 0)
					args[pair.Substring(0, eq)] = pair.Substring(eq + 1);
			}
			Func<string, long> id = key => long.Parse(args[key]);
			switch (action)
			{
				case "OpenConnection": fEngine.OpenConnection(id("CID")); return Code(0);
				case "CloseConnection": fEngine.CloseConnection(id("CID")); return Code(0);
				case "FreeConnection": fEngine.FreeConnection(id("CID")); return Code(0);
				case "CreateStatement": return Code(fEngine.CreateStatement(id("CID")));
				case "FreeStatement": fEngine.FreeStatement(id("SID")); return Code(0);
				case "StartTransaction": fEngine.StartTransaction(id("CID")); return Code(0);
				case "Commit": fEngine.Commit(id("CID")); return Code(0);
				case "Rollback": fEngine.Rollback(id("CID")); return Code(0);
				case "LE": return Encoding.Default.GetBytes(fEngine.LastError(id("CID")));
				case "SetParam":
					fEngine.SetParam(id("SID"), args["ParamName"], int.Parse(args["Type"]), FromHex(args["Data"]), args["IsNull"] == "1");
					return Code(0);
				case "ExecB": return fEngine.Execute(id("SID"), WebUtility.UrlDecode(args["CMD"]), bufSize);
				case "NR": return fEngine.NextRecords(id("SID"), bufSize);
				default: throw new Exception("Unknown action: " + action);
			}
		}

		/// <summary>
		/// Removes "name=value&" from the front of the text and gives the value.
		/// </summary>
		private static string Take(ref string aText, string aName)
		{
			if (!aText.StartsWith(aName + "="))
				throw new Exception("Malformed request: " + aName + " expected");
			int amp = aText.IndexOf('&');
			string value = aText.Substring(aName.Length + 1, (amp < 0 ? aText.Length : amp) - aName.Length - 1);
			aText = amp < 0 ? "" : aText.Substring(amp + 1);
			return value;
		}

		private static byte[] Code(long aCode)
		{
			return BitConverter.GetBytes((uint)aCode);
		}

		private static byte[] FromHex(string aHex)
		{
			byte[] result = new byte[aHex.Length / 2];
			for (int i = 0; i < result.Length; i++)
				result[i] = Convert.ToByte(aHex.Substring(2 * i, 2), 16);
			return result;
		}
	}
}

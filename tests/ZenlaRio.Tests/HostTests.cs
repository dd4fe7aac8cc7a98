using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Xunit;
using ZenlaRio.ADOProvider;
using ZenlaRio.DB;
using ZenlaRio.InterOp.Base;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Interfaces;
using ZenlaRio.InterOp.OData.Demo;
using ZenlaRio.StandIn;

namespace ZenlaRio.Tests
{
	/// <summary>
	/// An extender as a plug-in writes one: it hears of the cursors on tables named "ev*".
	/// </summary>
	public class RecordingExtender : nxBaseExtender
	{
		/// <summary>
		/// Every change to Heard takes its lock, including the Clear in
		/// ExtenderHearsRecordEventsInItsHandlers.
		/// </summary>
		public readonly List<string> Heard = new List<string>();
		public bool Stopped;
		public string Settings { get { return fSettings; } }

		public override void AddDebug(string aString) { fDebug.AddDebug(aString); }
		/// <summary>
		/// Stop only records that it was called, which PluginIsSetUpStartedAndStopped checks after
		/// StopAll.
		/// </summary>
		public override int Stop(int dummy) { Stopped = true; return 0; }

		protected override bool InternalInterestedIn(InxExtendedObject anObject)
		{
			// Only cursor objects whose table name starts with "ev" pass, so the table quiet in
			// the event test produces no entries.
			return anObject.Type() == nxObjectType.otCursor && ((InxCursor)anObject.Object()).TableName().StartsWith("ev");
		}

		private int Hear(string aKind, InxCursor aCursor, InxFields aData)
		{
			// Each entry is the event kind followed by PrintFieldData's text of the record, as in
			// "insert id = 1; name = a; ".
			lock (Heard)
				Heard.Add(aKind + " " + nxExtenderHelpers.PrintFieldData(aCursor, aData));
			return 0;
		}

		public override int RecordInsert(InxEventRecordInsert aData) { return Hear("insert", aData.Cursor(), aData.NewData()); }
		/// <summary>
		/// A modification is logged as two entries: the old record first, under "old", then the new
		/// one, under "modify".
		/// </summary>
		public override int RecordModify(InxEventRecordModify aData) { Hear("old", aData.Cursor(), aData.OldData()); return Hear("modify", aData.Cursor(), aData.NewData()); }
		/// <summary>
		/// Deletes log the record read through NewData, and the expected log shows it holding the
		/// deleted row's values.
		/// </summary>
		public override int RecordDelete(InxEventRecordDelete aData) { return Hear("delete", aData.Cursor(), aData.NewData()); }
		public override int RecordGet(InxEventRecordGet aData) { return Hear("get", aData.Cursor(), aData.NewData()); }
	}

	/// <summary>
	/// An engine that refuses every session, as one does for a wrong password.
	/// </summary>
	public class RefusingEngine : InxServerEngine, InxErrorInt
	{
		/// <summary>
		/// Both methods answer 1 with a null out value. LastError's text is what the wrapper is
		/// expected to report as "Error: wrong password".
		/// </summary>
		public int GetSession(string aUserName, string aPassWord, int aTimeOut, out InxSession session) { session = null; return 1; }
		public int GetADOInterface(out INxADOInterfaceDB session) { session = null; return 1; }
		public string LastError() { return "wrong password"; }
	}

	public class HostFixture : IDisposable
	{
		/// <summary>
		/// Each fixture gets its own data directory under the temp path, named with a fresh Guid in
		/// N format.
		/// </summary>
		public readonly Host Host = new Host(Path.Combine(Path.GetTempPath(), "zenlario-host-" + Guid.NewGuid().ToString("N")));
		public readonly TcpServer Server;
		public readonly StringWriter Log = new StringWriter();
		public readonly RecordingExtender Extender;

		public HostFixture()
		{
			// Log is set before Load so the extender's initialization message lands in it. Port 0
			// lets the system choose a free port, which OpenTcp reads back through Port.
			Host.Log = Log;
			Server = new TcpServer(Host, 0);
			Server.Start();
			// The settings text reaches the extender as given, which the first test reads back
			// through Settings.
			Extender = (RecordingExtender)Host.Load(typeof(RecordingExtender).Assembly.Location, typeof(RecordingExtender).FullName, "Mode=test|Level=2");
		}

		public NxConnection OpenTcp(string aDatabase)
		{
			// The connection string names only Port and Database, so every other setting takes the
			// builder's defaults.
			NxConnection c = new NxConnection("Port=" + Server.Port + ";Database=" + aDatabase);
			c.Open();
			return c;
		}

		public void Dispose()
		{
			// The host's plugins are stopped before the TCP front end closes.
			Host.StopAll();
			Server.Stop();
		}
	}

	/// <summary>
	/// xUnit creates one HostFixture for all tests in this class, so Heard and
	/// StaticServerEngine.ServerEngine carry over from one test to the next.
	/// </summary>
	public class HostTests : IClassFixture<HostFixture>
	{
		private readonly HostFixture fHost;

		public HostTests(HostFixture aHost)
		{
			fHost = aHost;
		}

		[Fact]
		public void PluginIsSetUpStartedAndStopped()
		{
			// Loading a plugin into the fixture's host is expected to make that host's engine the
			// static one.
			Assert.Same(fHost.Host.ServerEngine, StaticServerEngine.ServerEngine);
			Assert.Equal("Mode=test|Level=2", fHost.Extender.Settings);
			Assert.Contains("[RecordingExtender] ZenlaRio -> .NET link initialized", fHost.Log.ToString());

			// A second Host on the same data directory loads a fresh extender to show that StopAll
			// calls its Stop. The static engine is then pointed back at the fixture's host.
			Host other = new Host(fHost.Host.DataDir);
			RecordingExtender link = (RecordingExtender)other.Load(typeof(RecordingExtender).Assembly.Location, typeof(RecordingExtender).FullName, "");
			other.StopAll();
			Assert.True(link.Stopped);
			StaticServerEngine.ServerEngine = fHost.Host.ServerEngine;
		}

		[Fact]
		public void EngineObjectsShowWhatTcpWrote()
		{
			// Rows written over TCP are read back in-process through the ServerEngine wrapper
			// around the static engine.
			using (NxConnection c = fHost.OpenTcp("objects"))
			{
				StandInFixture.Exec(c, "CREATE TABLE colors (id INTEGER NOT NULL, name CHARACTER VARYING(10))");
				StandInFixture.Exec(c, "INSERT INTO colors VALUES (1, 'red'), (2, 'green'), (3, NULL)");
			}
			Session session = new ServerEngine(StaticServerEngine.ServerEngine).GetSession("", "", 0);
			Assert.Contains("objects", session.AliasesAsDataTable().Rows.Cast<DataRow>().Select(r => (string)r[0]));
			Database db = session.GetDatabase("objects", true, false, 0);
			Assert.Equal(new[] { "colors" }, db.TablesAsDataTable().Rows.Cast<DataRow>().Select(r => (string)r[0]));

			Cursor cursor = db.GetTable("colors", "", true, false, 0);
			// The single row "green" is the second row inserted, and 0,0 gives all three rows.
			DataTable page = cursor.AsDataTable(2, 1);
			Assert.Equal("green", Assert.Single(page.Rows.Cast<DataRow>())["name"]);
			Assert.Equal(3, cursor.AsDataTable(0, 0).Rows.Count);
			DataTable fields = cursor.FieldsAsDataTable();
			Assert.Equal(new object[] { "id", "nxtInt32", "0", "True" }, fields.Rows[0].ItemArray);
			Assert.Equal("nxtNullString", fields.Rows[1]["Type"]);
			// Query results come back as text: count(*) is the string "2", because the NULL name
			// is not counted.
			Assert.Equal("2", db.ExecuteQuery("SELECT count(*) FROM colors WHERE name IS NOT NULL", 0).AsDataTable(0, 0).Rows[0][0]);

			// Wrapper failures are plain Exceptions whose message starts with "Error: ". The
			// refused session carries RefusingEngine's LastError text, and SQL errors keep the
			// engine's own wording, such as "no such table".
			Assert.Equal("Error: wrong password", Assert.Throws<Exception>(() => new ServerEngine(new RefusingEngine()).GetSession("", "x", 0)).Message);
			Assert.Equal("Error: Unknown alias: nowhere", Assert.Throws<Exception>(() => session.GetDatabase("nowhere", true, false, 0)).Message);
			Assert.Equal("Error: Unknown table: shapes", Assert.Throws<Exception>(() => db.GetTable("shapes", "", true, false, 0)).Message);
			Assert.Contains("no such table", Assert.Throws<Exception>(() => db.ExecuteQuery("SELECT * FROM shapes", 0)).Message);
		}

		[Fact]
		public void ExtenderHearsRecordEventsInItsHandlers()
		{
			using (NxConnection c = fHost.OpenTcp("events"))
			{
				StandInFixture.Exec(c, "CREATE TABLE ev (id INTEGER, name CHARACTER VARYING(10))");
				StandInFixture.Exec(c, "CREATE TABLE quiet (id INTEGER)");
				StandInFixture.Exec(c, "INSERT INTO quiet VALUES (1)");
				// The log is cleared only after the setup statements, so their events are not in
				// the expected list.
				lock (fHost.Extender.Heard) fHost.Extender.Heard.Clear();
				// Values bound to :p0 and :p1 are heard just like literal ones.
				StandInFixture.Exec(c, "INSERT INTO ev VALUES (:p0, :p1)", 1, "a");
				// The NULL name prints as nothing after "name = ".
				StandInFixture.Exec(c, "INSERT INTO ev VALUES (2, NULL)");
				StandInFixture.Exec(c, "UPDATE ev SET name = 'b' WHERE id = 1");
				StandInFixture.Exec(c, "DELETE FROM ev WHERE id = 2");
				// Only row 1 remains by now, so this delete produces exactly one entry.
				StandInFixture.Exec(c, "DELETE FROM ev");
				StandInFixture.Exec(c, "INSERT INTO ev VALUES (3, 'c')");
				// InternalInterestedIn filters out this update of quiet.
				StandInFixture.Exec(c, "UPDATE quiet SET id = 2");
			}
			// Reading ev through a cursor, after the connection is closed, adds the final "get"
			// entry for the one remaining row, id 3.
			new ServerEngine(StaticServerEngine.ServerEngine).GetSession("", "", 0).GetDatabase("events", true, false, 0).GetTable("ev", "", true, false, 0).AsDataTable(0, 0);
			Assert.Equal(new[]
			{
				"insert id = 1; name = a; ",
				"insert id = 2; name = ; ",
				"old id = 1; name = a; ",
				"modify id = 1; name = b; ",
				"delete id = 2; name = ; ",
				"delete id = 1; name = b; ",
				"insert id = 3; name = c; ",
				"get id = 3; name = c; ",
			}, fHost.Extender.Heard);
		}

		[Fact]
		public void ProviderRunsInProcessThroughTheInterface()
		{
			// No server listens on port 1: only the in-process interface can answer.
			using (NxConnection c = new NxConnection("Port=1;Database=inproc;UseInterfaceIfAvailable=true"))
			{
				c.Open();
				StandInFixture.Exec(c, "CREATE TABLE ip (id INTEGER, data BINARY LARGE OBJECT)");
				// Exec is expected to return 1 for one inserted row, and the byte array is bound
				// as the blob.
				Assert.Equal(1, StandInFixture.Exec(c, "INSERT INTO ip VALUES (:p0, :p1)", 1, new byte[] { 7 }));
				NxTransaction t = c.BeginTransaction();
				StandInFixture.Exec(c, "INSERT INTO ip VALUES (2, NULL)");
				// The rollback removes row 2, so the count stays at 1 and the reader meets only
				// the first row, with its blob intact.
				t.Rollback();
				Assert.Equal(1L, Convert.ToInt64(new NxCommand("select count(*) from ip", c).ExecuteScalar()));
				using (DbDataReader r = new NxCommand("select id, data from ip", c).ExecuteReader())
				{
					Assert.True(r.Read());
					Assert.Equal(new byte[] { 7 }, r.GetValue(1));
					Assert.False(r.Read());
				}
				Assert.Contains("no such table", Assert.Throws<Exception>(() => StandInFixture.Exec(c, "select * from nope")).Message);
			}
		}

		[Fact]
		public void ODataSampleOpensItsHostOnce()
		{
			// The demo listens on a free port found here. Load already opens it, so the connect
			// below succeeds and a second Start returns -1.
			int port = StandInFixture.FreePort();
			Host host = new Host(fHost.Host.DataDir);
			SimpleDemo demo = (SimpleDemo)host.Load(typeof(SimpleDemo).Assembly.Location, typeof(SimpleDemo).FullName, "Port=" + port);
			try
			{
				using (new System.Net.Sockets.TcpClient("localhost", port)) { }
				Assert.Equal(-1, demo.Start(0));
			}
			finally
			{
				// The finally block stops the demo's host and restores the static engine even when
				// an assertion fails.
				host.StopAll();
				StaticServerEngine.ServerEngine = fHost.Host.ServerEngine;
			}
			// Stopping a demo that is already stopped returns -1, and its port no longer accepts
			// connections.
			Assert.Equal(-1, demo.Stop(0));
			Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("localhost", port));

			// A port in use fails the start; once it is free, the next start opens the host.
			System.Net.Sockets.TcpListener taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
			// While another listener holds the port, Start throws instead of returning a code.
			// Once that listener stops, Start and Stop both return 0.
			taken.Start();
			demo.Setup(null, fHost.Host.ServerEngine, "Port=" + port);
			Assert.ThrowsAny<Exception>(() => demo.Start(0));
			taken.Stop();
			Assert.Equal(0, demo.Start(0));
			Assert.Equal(0, demo.Stop(0));
		}
	}
}

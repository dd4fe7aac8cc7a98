/*
 * Drives the ADO provider over TCP against the fixture's server. Each test opens its own database
 * name through StandInFixture.Open. The tests cover open and close and their server-side effect,
 * failures on bad SQL, an unreachable port and a reply cut short, fallback when no in-process
 * engine is set, affected-row counts, typed reader values, parameter binding styles, table and
 * procedure command types, a large result, transactions and the provider factory.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Xunit;
using ZenlaRio.ADOProvider;
using ZenlaRio.InterOp.Base;

namespace ZenlaRio.Tests
{
	/// <summary>
	/// xUnit creates one StandInFixture and shares it across every test in this class.
	/// </summary>
	public class ProviderTcpTests : IClassFixture<StandInFixture>
	{
		private readonly StandInFixture fServer;

		public ProviderTcpTests(StandInFixture aServer)
		{
			fServer = aServer;
		}

		[Fact]
		public void OpensAndClosesAndReportsFailures()
		{
			// The server numbers its connections in order, so the next one opened is last + 1.
			long last = fServer.Engine.CreateConnection("");
			// Creating and freeing a connection directly on the engine yields the latest id
			// without leaving it open.
			fServer.Engine.FreeConnection(last);
			NxConnection c = fServer.Open("conn");
			Assert.Equal(ConnectionState.Open, c.State);
			Exception bad = Assert.Throws<Exception>(() => StandInFixture.Exec(c, "select * from missing_table"));
			Assert.Contains("no such table", bad.Message);
			c.Close();
			Assert.Equal(ConnectionState.Closed, c.State);
			// Once Close has run, the engine no longer knows connection last + 1, which shows
			// Close released it on the server.
			Assert.StartsWith("Unknown connection", fServer.Engine.LastError(last + 1));
			// A command on the closed connection must throw before any SQL is sent.
			Assert.Throws<InvalidOperationException>(() => new NxCommand("select 1", c).ExecuteScalar());

			// FreePort returns a port whose listener has already stopped, so this Open meets a
			// refused connection.
			NxConnection unreachable = new NxConnection("Port=" + StandInFixture.FreePort() + ";Database=conn");
			Exception e = Assert.Throws<Exception>(() => unreachable.Open());
			Assert.Contains("connect", e.Message);
			Assert.Equal(ConnectionState.Closed, unreachable.State);

			// A server that announces 100 bytes, sends 4 and hangs up.
			System.Net.Sockets.TcpListener cut = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			cut.Start();
			System.Threading.Tasks.Task.Run(() =>
			{
				using (System.Net.Sockets.Socket s = cut.AcceptSocket())
				{
					System.IO.BinaryReader request = new System.IO.BinaryReader(new System.Net.Sockets.NetworkStream(s));
					// The request is read as a 4-byte little-endian length followed by that many
					// bytes, which BinaryReader.ReadInt32 decodes.
					request.ReadBytes(request.ReadInt32());
					// The first four bytes are a little-endian length of 100. Leaving the using
					// block then closes the socket mid-message.
					s.Send(new byte[] { 100, 0, 0, 0, 1, 2, 3, 4 });
				}
			});
			NxConnection cutOff = new NxConnection("Port=" + ((System.Net.IPEndPoint)cut.LocalEndpoint).Port + ";Database=conn");
			// Open runs on its own task so that a client that hangs makes Wait fail after 10
			// seconds instead of blocking the test run.
			System.Threading.Tasks.Task<Exception> open = System.Threading.Tasks.Task.Run(() => Record.Exception(() => cutOff.Open()));
			Assert.True(open.Wait(10000));
			// The cut-off reply must surface as a SocketException, not as the generic Exception
			// that SQL errors raise.
			Assert.IsType<System.Net.Sockets.SocketException>(open.Result);
			cut.Stop();
		}

		[Fact]
		public void InterfaceIfAvailableFallsBackToTcpWithoutEngine()
		{
			InterOp.Interfaces.InxServerEngine engine = StaticServerEngine.ServerEngine;
			// Clearing the static engine removes the in-process route. The finally block puts the
			// saved engine back for the other tests.
			StaticServerEngine.ServerEngine = null;
			try
			{
				// UseInterfaceIfAvailable=true with no engine must still work over TCP, so 6*7
				// comes back as 42.
				using (NxConnection c = fServer.Open("fallback", "UseInterfaceIfAvailable=true"))
					Assert.Equal(42L, Convert.ToInt64(new NxCommand("select 6*7", c).ExecuteScalar()));
			}
			finally
			{
				StaticServerEngine.ServerEngine = engine;
			}
		}

		[Fact]
		public void NonQueriesReportRowsAffected()
		{
			using (NxConnection c = fServer.Open("nonquery"))
			{
				// The expected counts are 0 for the DDL, 2 for a two-row insert, 2 for the update
				// of both rows and 1 for the delete.
				Assert.Equal(0, StandInFixture.Exec(c, "CREATE TABLE t (id INTEGER, name CHARACTER VARYING(20))"));
				Assert.Equal(2, StandInFixture.Exec(c, "INSERT INTO t VALUES (1, 'a'), (2, 'b')"));
				Assert.Equal(2, StandInFixture.Exec(c, "UPDATE t SET name = 'c'"));
				Assert.Equal(1, StandInFixture.Exec(c, "DELETE FROM t WHERE id = 1"));
				Assert.Equal(1L, Convert.ToInt64(new NxCommand("select count(*) from t", c).ExecuteScalar()));
				Assert.Equal("c", new NxCommand("select name from t", c).ExecuteScalar());
				// A query with no rows makes ExecuteScalar give null, not DBNull.Value.
				Assert.Null(new NxCommand("select name from t where id = 99", c).ExecuteScalar());
			}
		}

		[Fact]
		public void ReaderGivesEveryRowWithTypedValues()
		{
			Guid g = Guid.NewGuid();
			// The 7 milliseconds test that timestamps keep sub-second precision on the round trip.
			DateTime ts = new DateTime(2001, 2, 3, 4, 5, 6, 7);
			NxConnection c = fServer.Open("reader");
			StandInFixture.Exec(c, "CREATE TABLE v (s CHARACTER VARYING(10), n NATIONAL CHARACTER VARYING(10), i INTEGER, b BIGINT, d DOUBLE PRECISION, m DECIMAL(10,2), f BOOLEAN, dt DATE, ts TIMESTAMP, g GUID, bl BINARY LARGE OBJECT, fx CHARACTER(4))");
			// The values include a non-ASCII string and 1L << 40, which is beyond the Int32 range,
			// so both the text encoding and the 64-bit path are checked.
			StandInFixture.Exec(c, "INSERT INTO v VALUES (:p0, :p1, :p2, :p3, :p4, :p5, :p6, :p7, :p8, :p9, :p10, :p11)",
				"héllo", "wide", 42, 1L << 40, 2.5, 12.34m, true, ts.Date, ts, g, new byte[] { 1, 0, 255 }, "ab");
			// This row sets only s, and sets it to NULL, so every column of the second row is
			// NULL.
			StandInFixture.Exec(c, "INSERT INTO v (s) VALUES (NULL)");

			// The reads below expect the row with i = 42 first and the all-NULL row second under
			// this descending order.
			NxCommand cmd = new NxCommand("select * from v order by i desc", c);
			// SchemaOnly still reports the 12 columns but yields no rows.
			using (DbDataReader schema = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
			{
				Assert.Equal(12, schema.FieldCount);
				Assert.False(schema.Read());
			}
			// CloseConnection ties c to this reader, so r.Close() must leave c Closed, as checked
			// at the end.
			DbDataReader r = cmd.ExecuteReader(CommandBehavior.CloseConnection);
			Assert.Equal(12, r.FieldCount);
			Assert.Equal("ts", r.GetName(8));
			// "M" finds column m at ordinal 5, so name lookup must ignore case.
			Assert.Equal(5, r.GetOrdinal("M"));
			Assert.Equal(typeof(int), r.GetFieldType(2));
			Assert.Equal(typeof(byte[]), r.GetFieldType(10));
			Assert.True(r.Read());
			Assert.Equal("héllo", r.GetString(0));
			Assert.Equal("wide", r.GetString(1));
			Assert.Equal(42, r.GetInt32(2));
			Assert.Equal(1L << 40, r.GetInt64(3));
			Assert.Equal(2.5, r.GetDouble(4));
			Assert.Equal(12.34m, r.GetDecimal(5));
			Assert.True(r.GetBoolean(6));
			Assert.Equal(ts.Date, r.GetDateTime(7));
			Assert.Equal(ts, r.GetDateTime(8));
			Assert.Equal(g, r.GetGuid(9));
			Assert.Equal(new byte[] { 1, 0, 255 }, (byte[])r["bl"]);
			// The CHARACTER(4) value "ab" comes back padded with spaces to four characters.
			Assert.Equal("ab  ", r.GetString(11));
			Assert.False(r.IsDBNull(0));
			Assert.True(r.Read());
			Assert.True(r.IsDBNull(2));
			Assert.Equal(DBNull.Value, r.GetValue(10));
			Assert.False(r.Read());
			r.Close();
			Assert.Equal(ConnectionState.Closed, c.State);
		}

		[Fact]
		public void ParametersBindByNameAndPlaceholderWithNulls()
		{
			using (NxConnection c = fServer.Open("params"))
			{
				StandInFixture.Exec(c, "CREATE TABLE p (id INTEGER, name CHARACTER VARYING(20))");
				// The ? placeholders take parameters by position, so the names id and name play no
				// part here.
				NxCommand insert = new NxCommand("INSERT INTO p VALUES (?, ?)", c);
				insert.Parameters.Add("id", 1);
				insert.Parameters.Add("name", "one");
				Assert.Equal(1, insert.ExecuteNonQuery());
				insert.Parameters[0].Value = 2;
				insert.Parameters[1].Value = DBNull.Value;
				insert.ExecuteNonQuery();
				NxCommand insertNull = new NxCommand("INSERT INTO p VALUES (:id, :name)", c);
				// These names carry the colon prefix, while Exec and the factory test use bare
				// names. Both forms must bind.
				insertNull.Parameters.Add(":id", 3);
				insertNull.Parameters.Add(":name", null);
				insertNull.ExecuteNonQuery();

				// Rows 2 and 3 got NULL names from DBNull.Value and from null, so the count is 2.
				Assert.Equal(2L, Convert.ToInt64(new NxCommand("select count(*) from p where name is null", c).ExecuteScalar()));
				NxCommand byName = new NxCommand("select name from p where id = :id", c);
				byName.Parameters.Add(":id", 1);
				Assert.Equal("one", byName.ExecuteScalar());

				// TableDirect reads the whole table named by the text, which holds the three
				// inserted rows.
				NxCommand table = new NxCommand("p", c) { CommandType = CommandType.TableDirect };
				using (DbDataReader r = table.ExecuteReader())
				{
					int rows = 0;
					while (r.Read()) rows++;
					Assert.Equal(3, rows);
				}

				NxCommand proc = new NxCommand("myproc", c) { CommandType = CommandType.StoredProcedure };
				proc.Parameters.Add("a", 1);
				// The test checks only that the server's syntax error reaches the caller for a
				// StoredProcedure command.
				Assert.Contains("syntax error", Assert.Throws<Exception>(() => proc.ExecuteNonQuery()).Message);
			}
		}

		[Fact]
		public void LargeResultIsReadAcrossBlocksOnce()
		{
			using (NxConnection c = fServer.Open("large"))
			{
				StandInFixture.Exec(c, "CREATE TABLE big (id INTEGER, pad CHARACTER VARYING(300))");
				// This inserts 9000 rows with 300-character pads, enough data that the reader must
				// fetch it in several parts.
				StandInFixture.Exec(c, "WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < 9000) INSERT INTO big SELECT x, printf('%0300d', x) FROM n");
				using (DbDataReader r = new NxCommand("select id, pad from big order by id", c).ExecuteReader())
				{
					int expected = 1;
					while (r.Read())
					{
						Assert.Equal(expected, r.GetInt32(0));
						Assert.Equal(300, r.GetString(1).Length);
						expected++;
					}
					// After 9000 rows, each read in order from 1, the counter stops at 9001.
					Assert.Equal(9001, expected);
				}
			}
		}

		[Fact]
		public void TransactionsCommitAndRollBack()
		{
			using (NxConnection c = fServer.Open("txn"))
			{
				StandInFixture.Exec(c, "CREATE TABLE x (id INTEGER)");
				NxTransaction t = c.BeginTransaction();
				StandInFixture.Exec(c, "INSERT INTO x VALUES (1)");
				t.Commit();
				t = c.BeginTransaction();
				StandInFixture.Exec(c, "INSERT INTO x VALUES (2)");
				t.Rollback();
				// Disposing the transaction without Commit discards the insert of 4. With 2 rolled
				// back earlier, the sum is 1.
				using (DbTransaction open = c.BeginTransaction())
					StandInFixture.Exec(c, "INSERT INTO x VALUES (4)");
				Assert.Equal(1L, Convert.ToInt64(new NxCommand("select sum(id) from x", c).ExecuteScalar()));
			}
		}

		[Fact]
		public void FactoryObjectsWorkTogether()
		{
			DbProviderFactory f = ZenlaRioProviderFactory.Instance;
			using (DbConnection c = f.CreateConnection())
			{
				c.ConnectionString = fServer.ConnectionString("factory");
				c.Open();
				DbCommand cmd = f.CreateCommand();
				cmd.Connection = c;
				cmd.CommandText = "select :a + 1";
				DbParameter p = f.CreateParameter();
				// The bare name a must bind to the :a placeholder, giving 41 + 1 = 42.
				p.ParameterName = "a";
				p.Value = 41;
				cmd.Parameters.Add(p);
				Assert.Equal(42L, Convert.ToInt64(cmd.ExecuteScalar()));
			}
		}
	}
}

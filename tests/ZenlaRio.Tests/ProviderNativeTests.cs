/*
 * Runs NxConnection on its native path against the fixture's server through table creation,
 * parameterised inserts, commit, rollback, typed reads and a four-thousand-row scan, then checks
 * that SQL and connect failures keep their message. The first test opens through an
 * NxDbConnectionStringBuilder given only the server's port. The second opens with Native=true.
 * Both tests share one started server through the xUnit class fixture.
 */
using System;
using System.Data;
using System.Data.Common;
using Xunit;
using ZenlaRio.ADOProvider;

namespace ZenlaRio.Tests
{
	/// <summary>
	/// The native transport (NxDLLDB64 through the connector stand-in) against the stand-in server.
	/// </summary>
	public class ProviderNativeTests : IClassFixture<StandInFixture>
	{
		private readonly StandInFixture fServer;

		public ProviderNativeTests(StandInFixture aServer)
		{
			fServer = aServer;
		}

		[Fact]
		public void NativeConnectionRunsTheSqlJobs()
		{
			NxDbConnectionStringBuilder builtIn = new NxDbConnectionStringBuilder();
			builtIn.Port = fServer.Server.Port;
			using (NxConnection c = new NxConnection(builtIn))
			{
				c.Open();
				StandInFixture.Exec(c, "CREATE TABLE n (id INTEGER, name CHARACTER VARYING(400), data BINARY LARGE OBJECT)");
				// Exec names its values p0, p1 and p2, so they bind to the :p0, :p1 and :p2
				// placeholders in order.
				Assert.Equal(1, StandInFixture.Exec(c, "INSERT INTO n VALUES (:p0, :p1, :p2)", 1, "one", new byte[] { 9, 8 }));
				Assert.Equal(1, StandInFixture.Exec(c, "INSERT INTO n VALUES (:p0, :p1, :p2)", 2, null, null));
				NxTransaction t = c.BeginTransaction();
				StandInFixture.Exec(c, "INSERT INTO n VALUES (3, 'three', NULL)");
				t.Commit();
				t = c.BeginTransaction();
				StandInFixture.Exec(c, "DELETE FROM n");
				t.Rollback();
				// The sum is 1 + 2 + 3 = 6 only if the committed row 3 is kept and the rolled-back
				// DELETE left all three rows.
				Assert.Equal(6L, Convert.ToInt64(new NxCommand("select sum(id) from n", c).ExecuteScalar()));

				using (DbDataReader r = new NxCommand("select id, name, data from n order by id", c).ExecuteReader())
				{
					Assert.True(r.Read());
					Assert.Equal(new byte[] { 9, 8 }, r.GetValue(2));
					Assert.True(r.Read());
					Assert.True(r.IsDBNull(1) && r.IsDBNull(2));
					Assert.True(r.Read());
					Assert.Equal("three", r.GetString(1));
					Assert.False(r.Read());
				}

				// Adds ids 4 through 4000 with 400-character zero-padded names. The loop below
				// then sees rows 1 to 4000 with no gaps.
				StandInFixture.Exec(c, "WITH RECURSIVE k(x) AS (SELECT 4 UNION ALL SELECT x + 1 FROM k WHERE x < 4000) INSERT INTO n SELECT x, printf('%0400d', x), NULL FROM k");
				int rows = 0;
				using (DbDataReader r = new NxCommand("select id, name from n order by id", c).ExecuteReader())
					while (r.Read())
						Assert.Equal(++rows, r.GetInt32(0));
				Assert.Equal(4000, rows);
			}
		}

		[Fact]
		public void NativeFailuresCarryTheReason()
		{
			using (NxConnection c = fServer.Open("native", "Native=true"))
				Assert.Contains("no such table", Assert.Throws<Exception>(() => StandInFixture.Exec(c, "select * from nope")).Message);

			// Port 1 is expected to have no listener, so Open must fail with the connect message.
			NxConnection unreachable = new NxConnection("Port=1;Database=native;Native=true");
			Assert.Contains("Couldn't connect", Assert.Throws<Exception>(() => unreachable.Open()).Message);
		}
	}
}

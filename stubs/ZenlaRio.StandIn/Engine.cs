// Stand-in for the ZenlaRio database server's SQL engine: connections, statements and
// transactions over SQLite files (one per database alias, in the data folder), with results
// written in the provider's dataset stream (see ResultSet). It is no ZenlaRio server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace ZenlaRio.StandIn
{
	public class Engine
	{
		private class Connection
		{
			public string Alias;
			public SqliteConnection Db;
			public string LastError = "";
		}

		private class Statement
		{
			public Connection Conn;
			public readonly Dictionary<string, object> Params = new Dictionary<string, object>();
			public ResultSet Result;
		}

		private readonly string fDataDir;
		private readonly Dictionary<long, Connection> fConnections = new Dictionary<long, Connection>();
		private readonly Dictionary<long, Statement> fStatements = new Dictionary<long, Statement>();
		private long fNextId = 1;

		public Engine(string aDataDir)
		{
			fDataDir = Path.GetFullPath(aDataDir);
			Directory.CreateDirectory(fDataDir);
		}

		public string DataDir
		{
			get { return fDataDir; }
		}

		/// <summary>
		/// The database aliases: the SQLite files in the data folder.
		/// </summary>
		public string[] Aliases()
		{
			return Directory.GetFiles(fDataDir, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(a => a).ToArray();
		}

		/// <summary>
		/// Opens the SQLite file of an alias; a new alias gets a new, empty file.
		/// </summary>
		public SqliteConnection OpenDatabase(string anAlias)
		{
			if (string.IsNullOrEmpty(anAlias) || anAlias.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				throw new Exception("Invalid database alias: " + anAlias);
			SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(fDataDir, anAlias + ".db") + ";DefaultTimeout=30");
			db.Open();
			return db;
		}

		public long CreateConnection(string aConnectionString)
		{
			DbConnectionStringBuilder b = new DbConnectionStringBuilder();
			b.ConnectionString = aConnectionString;
			object alias;
			lock (this)
			{
				fConnections[fNextId] = new Connection { Alias = b.TryGetValue("Database", out alias) ? alias.ToString() : "Test" };
				return fNextId++;
			}
		}

		public void OpenConnection(long aCid)
		{
			Connection c = Conn(aCid);
			if (c.Db == null)
				c.Db = Guarded(c, () => OpenDatabase(c.Alias));
		}

		public void CloseConnection(long aCid)
		{
			Connection c = Conn(aCid);
			if (c.Db != null)
				c.Db.Dispose();
			c.Db = null;
		}

		public void FreeConnection(long aCid)
		{
			Connection c = Conn(aCid);
			CloseConnection(aCid);
			lock (this)
			{
				fConnections.Remove(aCid);
				foreach (long sid in fStatements.Where(s => s.Value.Conn == c).Select(s => s.Key).ToList())
					fStatements.Remove(sid);
			}
		}

		public string LastError(long aCid)
		{
			Connection c;
			lock (this)
				return fConnections.TryGetValue(aCid, out c) ? c.LastError : "Unknown connection " + aCid;
		}

		public long CreateStatement(long aCid)
		{
			Connection c = Conn(aCid);
			lock (this)
			{
				fStatements[fNextId] = new Statement { Conn = c };
				return fNextId++;
			}
		}

		public void FreeStatement(long aSid)
		{
			lock (this)
				fStatements.Remove(aSid);
		}

		public void StartTransaction(long aCid) { Run(aCid, "BEGIN"); }
		public void Commit(long aCid) { Run(aCid, "COMMIT"); }
		public void Rollback(long aCid) { Run(aCid, "ROLLBACK"); }

		private void Run(long aCid, string aSql)
		{
			Connection c = Conn(aCid);
			Guarded(c, () => { using (SqliteCommand cmd = Db(c).CreateCommand()) { cmd.CommandText = aSql; return cmd.ExecuteNonQuery(); } });
		}

		/// <summary>
		/// Binds a value sent as bytes, decoded by the DbType code it comes with.
		/// </summary>
		public void SetParam(long aSid, string aName, int aDbType, byte[] aData, bool aIsNull)
		{
			Statement s = Stmt(aSid);
			s.Params[":" + aName.TrimStart(':')] = aIsNull ? null : Guarded(s.Conn, () => DecodeParam((DbType)aDbType, aData ?? new byte[0]));
		}

		private static object DecodeParam(DbType aType, byte[] aData)
		{
			string text = Encoding.Default.GetString(aData);
			CultureInfo inv = CultureInfo.InvariantCulture;
			switch (aType)
			{
				case DbType.String:
				case DbType.StringFixedLength:
				case DbType.Object:
					return Encoding.Unicode.GetString(aData);
				case DbType.Binary:
					return aData;
				case DbType.Byte:
				case DbType.SByte:
				case DbType.Int16:
				case DbType.Int32:
				case DbType.Int64:
				case DbType.UInt16:
				case DbType.UInt32:
				case DbType.UInt64:
					return long.Parse(text, inv);
				case DbType.Boolean:
					return bool.Parse(text);
				case DbType.Decimal:
				case DbType.Currency:
					return decimal.Parse(text, inv);
				case DbType.Double:
				case DbType.Single:
					return double.Parse(text, inv);
				case DbType.Date:
				case DbType.DateTime:
				case DbType.Time:
					// DATE 'yyyy-MM-dd' or TIMESTAMP 'yyyy-MM-dd HH:mm:ss.fff'
					return DateTime.Parse(text.Substring(text.IndexOf('\'')).Trim('\''), inv);
				case DbType.Guid:
					return new Guid(text);
				default:
					return text;
			}
		}

		/// <summary>
		/// Runs a statement and gives the first block of its result. The text may start with the
		/// provider's "#T timeout" and "#OPT::..." lines; NO_PROCESSING='1' answers the columns only.
		/// </summary>
		public byte[] Execute(long aSid, string aCmd, int aBufSize)
		{
			Statement s = Stmt(aSid);
			bool schemaOnly = false;
			string sql = aCmd;
			while (sql.TrimStart().StartsWith("#"))
			{
				sql = sql.TrimStart();
				int eol = sql.IndexOf('\n');
				schemaOnly |= sql.StartsWith("#OPT::STATEMENT::NO_PROCESSING='1'");
				sql = eol < 0 ? "" : sql.Substring(eol + 1);
			}
			sql = sql.Trim();
			s.Result = Guarded(s.Conn, () => Query(Db(s.Conn), sql, s.Params, schemaOnly));
			return s.Result.FirstBlock(aBufSize);
		}

		public byte[] NextRecords(long aSid, int aBufSize)
		{
			Statement s = Stmt(aSid);
			if (s.Result == null)
				throw new Exception("No result on statement " + aSid);
			return s.Result.NextBlock(aBufSize);
		}

		/// <summary>
		/// Runs SQL on a database with named parameters; rows affected are counted for INSERT,
		/// UPDATE and DELETE.
		/// </summary>
		public virtual ResultSet Query(SqliteConnection aDb, string aSql, IDictionary<string, object> aParams, bool aSchemaOnly)
		{
			using (SqliteCommand cmd = aDb.CreateCommand())
			{
				cmd.CommandText = aSql;
				foreach (KeyValuePair<string, object> p in aParams)
					cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value ?? DBNull.Value));
				using (SqliteDataReader r = cmd.ExecuteReader(aSchemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
				{
					string verb = new string(aSql.TrimStart().TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
					int affected = (verb == "INSERT" || verb == "UPDATE" || verb == "DELETE") ? Math.Max(r.RecordsAffected, 0) : 0;
					return ResultSet.FromReader(r, aSchemaOnly, affected);
				}
			}
		}

		private Connection Conn(long aCid) { return Find(fConnections, aCid, "connection"); }
		private Statement Stmt(long aSid) { return Find(fStatements, aSid, "statement"); }

		private T Find<T>(Dictionary<long, T> aTable, long anId, string aWhat)
		{
			T found;
			lock (this)
				if (aTable.TryGetValue(anId, out found))
					return found;
			throw new Exception("Unknown " + aWhat + " " + anId);
		}

		/// <summary>
		/// A table name as an SQL identifier.
		/// </summary>
		public static string Quoted(string aTable)
		{
			return "\"" + aTable.Replace("\"", "\"\"") + "\"";
		}

		private static SqliteConnection Db(Connection c)
		{
			if (c.Db == null)
				throw new Exception("Connection is not open");
			return c.Db;
		}

		/// <summary>
		/// Runs an action for a connection, keeping the message of a failure as its last error.
		/// </summary>
		private static T Guarded<T>(Connection c, Func<T> action)
		{
			try
			{
				return action();
			}
			catch (Exception e)
			{
				c.LastError = e.Message;
				throw;
			}
		}
	}
}

// Part of the stand-in for the ZenlaRio server: the engine objects that it hands to server-link
// plug-ins (the server link's InxServerEngine, InxSession, InxDatabase, InxCursor, InxFields and the record
// events), over the same SQLite databases as the TCP front end. Only the members that the
// server link's wrappers, helpers and extender events use do real work; a cursor is read-only.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;
using ZenlaRio.InterOp.Interfaces;

namespace ZenlaRio.StandIn
{
	public class ServerEngineObject : InxServerEngine
	{
		private readonly Host fHost;

		public ServerEngineObject(Host aHost)
		{
			fHost = aHost;
		}

		public int GetSession(string aUserName, string aPassWord, int aTimeOut, out InxSession session)
		{
			session = new SessionObject(fHost);
			return 0;
		}

		public int GetADOInterface(out INxADOInterfaceDB session)
		{
			session = fHost.AdoInterface;
			return 0;
		}
	}

	/// <summary>
	/// Keeps the reason of the last failed call, for InxErrorInt.LastError.
	/// </summary>
	public abstract class ErrorObject : InxErrorInt, InxExtendableServerObject
	{
		protected string fLastError = "";

		public string LastError()
		{
			return fLastError;
		}

		protected int Fail(string aReason)
		{
			fLastError = aReason;
			return -1;
		}
	}

	public class SessionObject : ErrorObject, InxSession
	{
		private readonly Host fHost;

		public SessionObject(Host aHost)
		{
			fHost = aHost;
		}

		public int DatabaseByName(string aAliasName, bool aReadOnly, bool aExclusive, int aTimeOut, out InxDatabase iDatabase)
		{
			iDatabase = null;
			if (IsAlias(aAliasName) == 0)
				return Fail("Unknown alias: " + aAliasName);
			iDatabase = new DatabaseObject(fHost, fHost.Aliases().First(a => string.Equals(a, aAliasName, StringComparison.OrdinalIgnoreCase)));
			return 0;
		}

		public int AliasCount(out int count)
		{
			count = fHost.Aliases().Length;
			return 0;
		}

		public int AliasName(int aIndex, out string aliasName)
		{
			string path;
			return Alias(aIndex, out aliasName, out path);
		}

		public int Alias(int aIndex, out string aliasName, out string aliasPath)
		{
			string[] aliases = fHost.Aliases();
			aliasName = aliasPath = null;
			if (aIndex < 0 || aIndex >= aliases.Length)
				return Fail("Alias index out of range: " + aIndex);
			aliasName = aliases[aIndex];
			aliasPath = fHost.DataDir;
			return 0;
		}

		public int AddAlias(string aliasName, string aliasPath)
		{
			try
			{
				fHost.OpenDatabase(aliasName).Dispose();
				return 0;
			}
			catch (Exception e)
			{
				return Fail(e.Message);
			}
		}

		public int IsAlias(string aliasName)
		{
			return fHost.Aliases().Any(a => string.Equals(a, aliasName, StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
		}

		public int DeleteAlias(string aliasName)
		{
			return Fail("DeleteAlias is not supported by the stand-in");
		}
	}

	public class DatabaseObject : ErrorObject, InxDatabase
	{
		private readonly Host fHost;
		private readonly string fAlias;
		private SqliteConnection fDb;

		public DatabaseObject(Host aHost, string anAlias)
		{
			fHost = aHost;
			fAlias = anAlias;
		}

		private SqliteConnection Db
		{
			get { return fDb ?? (fDb = fHost.OpenDatabase(fAlias)); }
		}

		private string[] Tables()
		{
			return fHost.Select(Db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name").Rows.Select(r => (string)r[0]).ToArray();
		}

		public string DatabaseName() { return fAlias; }
		public int TableCount() { return Tables().Length; }

		public string TableName(int aIndex)
		{
			string[] tables = Tables();
			if (aIndex >= 0 && aIndex < tables.Length)
				return tables[aIndex];
			Fail("Table index out of range: " + aIndex);
			return null;
		}

		public int GetTable(string aTableName, string aKey, bool aReadOnly, bool aExclusive, int aTimeOut, out InxCursor iCursor)
		{
			iCursor = null;
			string table = Tables().FirstOrDefault(t => string.Equals(t, aTableName, StringComparison.OrdinalIgnoreCase));
			if (table == null)
				return Fail("Unknown table: " + aTableName);
			string quoted = Engine.Quoted(table);
			bool[] required = fHost.Select(Db, "PRAGMA table_info(" + quoted + ")").Rows.Select(r => Convert.ToInt64(r[3]) != 0).ToArray();
			iCursor = new CursorObject(fHost, table, fHost.Select(Db, "SELECT * FROM " + quoted), required);
			return 0;
		}

		public int ExecuteQuery(string aQuery, int aTimeOut, out InxCursor iCursor)
		{
			iCursor = null;
			try
			{
				iCursor = new CursorObject(fHost, "", fHost.Query(Db, aQuery, new Dictionary<string, object>(), false), null);
				return 0;
			}
			catch (Exception e)
			{
				return Fail(e.Message);
			}
		}

		public int Open()
		{
			return Db != null ? 0 : -1;
		}

		public int Close()
		{
			if (fDb != null)
				fDb.Dispose();
			fDb = null;
			return 0;
		}
	}

	/// <summary>
	/// A read-only cursor over a table or a query result. Landing on a record tells the
	/// extenders that took interest in the cursor (eaRecordGet).
	/// </summary>
	public class CursorObject : ErrorObject, InxCursor
	{
		private readonly Host fHost;
		private readonly string fTable;
		private readonly ResultSet fResult;
		private readonly bool[] fRequired;
		internal readonly List<InxBaseExtender> Listeners;
		private int fPos = 0;

		public CursorObject(Host aHost, string aTable, ResultSet aResult, bool[] aRequired)
		{
			fHost = aHost;
			fTable = aTable;
			fResult = aResult;
			fRequired = aRequired;
			Listeners = aHost.InterestedIn(this, nxObjectType.otCursor);
		}

		private int Count { get { return fResult.Rows.Count; } }
		internal IList<string> FieldNames { get { return fResult.Names; } }

		public string TableName() { return fTable; }
		public int FieldCount() { return fResult.Names.Count; }
		public int FieldIndex(string aFieldName) { return fResult.Names.FindIndex(n => string.Equals(n, aFieldName, StringComparison.OrdinalIgnoreCase)); }
		public string FieldName(int aFieldIndex) { return fResult.Names[aFieldIndex]; }
		public bool Eof() { return fPos >= Count; }
		public bool Bof() { return fPos <= 0; }
		public void First() { Move(0); }
		public void Last() { Move(Count - 1); }
		public void Next() { Move(Math.Min(fPos + 1, Count)); }
		public void Prior() { Move(Math.Max(fPos - 1, 0)); }
		public uint RecordCount() { return (uint)Count; }
		public int GetFieldType(int aFieldIndex) { return (int)fResult.Types[aFieldIndex]; }
		public int GetFieldLength(int aFieldIndex) { return fResult.Lengths[aFieldIndex]; }
		public bool GetFieldRequired(int aFieldIndex) { return fRequired != null && fRequired[aFieldIndex]; }
		public object GetFieldByName(string aFieldName) { return GetFieldByIndex(FieldIndex(aFieldName)); }

		public object GetFieldByIndex(int aFieldIndex)
		{
			if (Eof())
				throw new InvalidOperationException("The cursor is not on a record");
			return fResult.Rows[fPos][aFieldIndex] ?? DBNull.Value;
		}

		private void Move(int aPos)
		{
			fPos = Math.Max(aPos, 0);
			if (!Eof())
				foreach (InxBaseExtender e in Listeners)
					e.TriggerEvent(nxExtenderEvent.eaRecordGet, new RecordEvent(this, null, new FieldsObject(fResult.Names, fResult.Rows[fPos])));
		}

		private static Exception ReadOnly() { return new NotSupportedException("The stand-in's cursors are read-only"); }
		public void Edit() { throw ReadOnly(); }
		public void EditBuffer() { throw ReadOnly(); }
		public void Insert() { throw ReadOnly(); }
		public void Post() { throw ReadOnly(); }
		public void PostBuffer() { throw ReadOnly(); }
		public void Cancel() { throw ReadOnly(); }
		public void Delete() { throw ReadOnly(); }
		public void EmptyTable() { throw ReadOnly(); }
		public void SetFieldByName(string aFieldName, object aValue) { throw ReadOnly(); }
		public void SetFieldByIndex(int aFieldIndex, object aValue) { throw ReadOnly(); }
	}

	/// <summary>
	/// A record's field values by index and name; NULL is DBNull, as a COM variant's VT_NULL.
	/// </summary>
	public class FieldsObject : InxFields
	{
		private readonly IList<string> fNames;
		private readonly object[] fValues;

		public FieldsObject(IList<string> aNames, object[] aValues)
		{
			fNames = aNames;
			fValues = aValues;
		}

		public object get_FieldValueByIndex(int aFieldIndex) { return fValues[aFieldIndex] ?? DBNull.Value; }
		public object get_FieldValueByName(string aFieldName) { return get_FieldValueByIndex(fNames.IndexOf(fNames.First(n => string.Equals(n, aFieldName, StringComparison.OrdinalIgnoreCase)))); }
		public int set_FieldByName(string aFieldName, object aValue) { return -1; }
		public int set_FieldByIndex(int aFieldIndex, object aValue) { return -1; }
	}

	/// <summary>
	/// A record event, told after the change: NewData is the record after it (before it for a
	/// delete), OldData the record before a modification.
	/// </summary>
	public class RecordEvent : InxEventRecordInsert, InxEventRecordModify, InxEventRecordDelete, InxEventRecordGet
	{
		private readonly InxCursor fCursor;
		private readonly InxFields fOld;
		private readonly InxFields fNew;

		public RecordEvent(InxCursor aCursor, InxFields anOld, InxFields aNew)
		{
			fCursor = aCursor;
			fOld = anOld;
			fNew = aNew;
		}

		public bool Before() { return false; }
		public bool Cancel() { return false; }
		public InxCursor Cursor() { return fCursor; }
		public InxFields OldData() { return fOld; }
		public InxFields NewData() { return fNew; }
		public bool ReleaseLock() { return false; }
		public int Locktype() { return 0; }
	}

	public class ExtendedObject : InxExtendedObject
	{
		private readonly nxObjectType fType;
		private readonly InxExtendableServerObject fObject;

		public ExtendedObject(nxObjectType aType, InxExtendableServerObject anObject)
		{
			fType = aType;
			fObject = anObject;
		}

		public nxObjectType Type() { return fType; }
		public InxExtendableServerObject Object() { return fObject; }
	}
}

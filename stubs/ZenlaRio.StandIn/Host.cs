// Part of the stand-in for the ZenlaRio server: the host's part for server-link plug-ins. It
// loads each plug-in (an assembly, a class and a settings text), calls Setup with a debug object
// that prints, the engine and the settings, then Start(0), and Stop(0) at shutdown. The engine
// is handed out behind a ComLikeProxy, so that clients may cast it by GUID. Extenders hear of
// the records that statements insert, modify or delete (after the change) and of the records
// read through engine cursors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using ZenlaRio.InterOp.Interfaces;

namespace ZenlaRio.StandIn
{
	public class Host : Engine
	{
		private class DebugOut : InxInterOpDebug
		{
			private readonly TextWriter fLog;
			private readonly string fName;

			public DebugOut(TextWriter aLog, string aName)
			{
				fLog = aLog;
				fName = aName;
			}

			public void AddDebug(string aString)
			{
				lock (fLog)
					fLog.WriteLine("[" + fName + "] " + aString);
			}
		}

		private readonly List<InxBaseServerLink> fLinks = new List<InxBaseServerLink>();
		private readonly List<InxBaseExtender> fExtenders = new List<InxBaseExtender>();
		private static readonly Dictionary<string, object> NoParams = new Dictionary<string, object>();
		public readonly AdoInterface AdoInterface;
		public readonly InxServerEngine ServerEngine;
		public TextWriter Log = Console.Out;

		public Host(string aDataDir) : base(aDataDir)
		{
			AdoInterface = new AdoInterface(this);
			ServerEngine = (InxServerEngine)ComLikeProxy.Wrap(new ServerEngineObject(this));
		}

		public InxBaseServerLink Load(string anAssembly, string aClass, string aSettings)
		{
			Type type = Assembly.LoadFrom(anAssembly).GetType(aClass, true);
			InxBaseServerLink link = (InxBaseServerLink)Activator.CreateInstance(type);
			if (link.Setup(new DebugOut(Log, type.Name), ServerEngine, aSettings) != 0)
				throw new Exception(aClass + ".Setup failed");
			lock (fExtenders)
			{
				fLinks.Add(link);
				if (link is InxBaseExtender)
					fExtenders.Add((InxBaseExtender)link);
			}
			if (link.Start(0) != 0)
				throw new Exception(aClass + ".Start failed");
			return link;
		}

		public void StopAll()
		{
			foreach (InxBaseServerLink link in Enumerable.Reverse(fLinks.ToList()))
				link.Stop(0);
			lock (fExtenders)
			{
				fLinks.Clear();
				fExtenders.Clear();
			}
		}

		/// <summary>
		/// The extenders that want to hear of a server object.
		/// </summary>
		public List<InxBaseExtender> InterestedIn(InxExtendableServerObject anObject, nxObjectType aType)
		{
			ExtendedObject extended = new ExtendedObject(aType, anObject);
			lock (fExtenders)
				return fExtenders.Where(e => e.InterestedIn(extended)).ToList();
		}

		public ResultSet Select(SqliteConnection aDb, string aSql, Dictionary<string, object> aParams = null)
		{
			return base.Query(aDb, aSql, aParams ?? NoParams, false);
		}

		public override ResultSet Query(SqliteConnection aDb, string aSql, IDictionary<string, object> aParams, bool aSchemaOnly)
		{
			lock (fExtenders)
				if (aSchemaOnly || fExtenders.Count == 0)
					return base.Query(aDb, aSql, aParams, aSchemaOnly);

			Match target = Regex.Match(aSql, @"^\s*(?:UPDATE(?:\s+OR\s+\w+)?|(?<delete>DELETE)\s+FROM)\s+(""[^""]+""|[\w]+)", RegexOptions.IgnoreCase);
			Dictionary<long, object[]> before = target.Success
				? Select(aDb, "SELECT rowid, * FROM " + target.Groups[1].Value).Rows.ToDictionary(r => (long)r[0], r => r.Skip(1).ToArray())
				: new Dictionary<long, object[]>();
			List<(string Table, UpdateEventType Event, long RowId)> changes = new List<(string Table, UpdateEventType Event, long RowId)>();
			SQLiteUpdateEventHandler collect = (sender, e) => changes.Add((e.Table, e.Event, e.RowId));
			aDb.Update += collect;
			ResultSet result;
			try
			{
				result = base.Query(aDb, aSql, aParams, false);
			}
			finally
			{
				aDb.Update -= collect;
			}
			// SQLite empties a table for a DELETE without WHERE and calls no update hook: the rows
			// read before that are gone now are the deleted ones.
			if (target.Groups["delete"].Success && changes.Count == 0)
			{
				HashSet<long> kept = new HashSet<long>(Select(aDb, "SELECT rowid FROM " + target.Groups[1].Value).Rows.Select(r => (long)r[0]));
				changes.AddRange(before.Keys.Where(k => !kept.Contains(k)).Select(k => (target.Groups[1].Value.Trim('"'), UpdateEventType.Delete, k)));
			}

			foreach (IGrouping<string, (string Table, UpdateEventType Event, long RowId)> table in changes.GroupBy(c => c.Table))
			{
				string quoted = Quoted(table.Key);
				CursorObject cursor = new CursorObject(this, table.Key, base.Query(aDb, "SELECT * FROM " + quoted, NoParams, true), null);
				if (cursor.Listeners.Count == 0)
					continue;
				foreach ((string Table, UpdateEventType Event, long RowId) change in table)
				{
					object[] old;
					if (!before.TryGetValue(change.RowId, out old))
						old = new object[cursor.FieldCount()];
					object[] now = change.Event == UpdateEventType.Delete ? old
						: Select(aDb, "SELECT * FROM " + quoted + " WHERE rowid = :rowid", new Dictionary<string, object> { { ":rowid", change.RowId } }).Rows.Single();
					nxExtenderEvent kind = change.Event == UpdateEventType.Insert ? nxExtenderEvent.eaRecordInsert
						: change.Event == UpdateEventType.Update ? nxExtenderEvent.eaRecordModify : nxExtenderEvent.eaRecordDelete;
					InxFields oldData = kind == nxExtenderEvent.eaRecordModify ? new FieldsObject(cursor.FieldNames, old) : null;
					foreach (InxBaseExtender listener in cursor.Listeners)
						listener.TriggerEvent(kind, new RecordEvent(cursor, oldData, new FieldsObject(cursor.FieldNames, now)));
				}
			}
			return result;
		}
	}
}

// A server-link plug-in as a user of ZenlaRio.InterOp.ServerLink writes one: on Start it lists
// the server's aliases, their tables and the first rows of each table through ServerEngine,
// Session, Database and Cursor, and runs a query through the ADO provider in interface mode;
// afterwards it reports the record events of every table. All output goes to the server's debug
// object. Settings: "Database=<alias>" (pairs separated by '|'), the database of the query.
using System;
using System.Data;
using System.Data.Common;
using ZenlaRio.ADOProvider;
using ZenlaRio.DB;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Interfaces;

namespace ExtenderExample
{
	public class ReportingExtender : nxBaseExtender
	{
		public override void AddDebug(string aString)
		{
			if (fDebug != null)
				fDebug.AddDebug(aString);
		}

		protected override bool InternalInterestedIn(InxExtendedObject anObject)
		{
			return anObject.Type() == nxObjectType.otCursor;
		}

		public override int Start(int dummy)
		{
			Session session = new ServerEngine(fServerEngine).GetSession("", "", 0);
			foreach (DataRow alias in session.AliasesAsDataTable().Rows)
			{
				Database database = session.GetDatabase((string)alias[0], true, false, 0);
				foreach (DataRow table in database.TablesAsDataTable().Rows)
				{
					Cursor cursor = database.GetTable((string)table[0], "", true, false, 0);
					AddDebug("table " + alias[0] + "." + table[0] + ":");
					foreach (DataRow field in cursor.FieldsAsDataTable().Rows)
						AddDebug("  field " + string.Join(" ", field.ItemArray));
					foreach (DataRow row in cursor.AsDataTable(1, 3).Rows)
						AddDebug("  row " + string.Join(", ", row.ItemArray));
				}
			}

			DbConnectionStringBuilder settings = new DbConnectionStringBuilder();
			settings.ConnectionString = fSettings.Replace('|', ';');
			string databaseName = settings.ContainsKey("Database") ? settings["Database"].ToString() : "Example";
			using (NxConnection connection = new NxConnection("Database=" + databaseName + ";UseInterfaceIfAvailable=true"))
			{
				connection.Open();
				NxCommand query = new NxCommand("SELECT count(*) FROM sqlite_master WHERE type = :type", connection);
				query.Parameters.Add(":type", "table");
				AddDebug("tables in " + databaseName + ", through the provider in interface mode: " + query.ExecuteScalar());
			}
			return 0;
		}

		public override int RecordInsert(InxEventRecordInsert aData)
		{
			AddDebug("inserted into " + aData.Cursor().TableName() + ": " + nxExtenderHelpers.PrintFieldData(aData.Cursor(), aData.NewData()));
			return 0;
		}

		public override int RecordModify(InxEventRecordModify aData)
		{
			AddDebug("modified in " + aData.Cursor().TableName() + ": " + nxExtenderHelpers.PrintFieldData(aData.Cursor(), aData.OldData())
				+ "-> " + nxExtenderHelpers.PrintFieldData(aData.Cursor(), aData.NewData()));
			return 0;
		}

		public override int RecordDelete(InxEventRecordDelete aData)
		{
			AddDebug("deleted from " + aData.Cursor().TableName() + ": " + nxExtenderHelpers.PrintFieldData(aData.Cursor(), aData.NewData()));
			return 0;
		}

		public override int RecordGet(InxEventRecordGet aData)
		{
			AddDebug("read from " + aData.Cursor().TableName() + ": " + nxExtenderHelpers.PrintFieldData(aData.Cursor(), aData.NewData()));
			return 0;
		}
	}
}

/*
 * Wraps an engine database: it lists the table names as a one-column DataTable and opens tables or
 * queries as Cursor objects, turning engine failures into exceptions.
 */
using System;
using System.Data;

using ZenlaRio.InterOp;
using ZenlaRio.InterOp.Interfaces;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Base;


namespace ZenlaRio.DB
{
	/// <summary>
	/// Summary description for Databse.
	/// </summary>
	public class Database
	{
		private InxDatabase _database = null;

		public	Database(InxDatabase database)
		{
			_database = database;
		}

		public System.Data.DataTable TablesAsDataTable()
		{
			try
			{
				System.Data.DataTable dt = new System.Data.DataTable();
				dt.Columns.Clear();
				dt.Columns.Add("TableName");

				for (int i =0; i < _database.TableCount(); i++)
				{
					System.Data.DataRow rw = dt.NewRow();
					rw[0]=_database.TableName(i).ToString();
					dt.Rows.Add(rw);
				}
				return dt;
			}
			catch
			{
				// Any failure while building the list is replaced by a new Exception carrying the
				// database's LastError text, which is read through its InxErrorInt side.
				throw(new Exception((_database as InxErrorInt).LastError()));
			}
		}

		public Cursor GetTable(string aTableName, string aKeys, bool aReadOnly, bool aExclusive, int aTimeout)
		{
			InxCursor c=null;
			// nxCheck throws on any nonzero result code, so a Cursor is only wrapped after the
			// engine reports 0.
			ServerEngine.nxCheck(_database.GetTable(aTableName,aKeys,aReadOnly,aExclusive,aTimeout,out c), _database as InxErrorInt);
			return new Cursor(c);
		}

		public Cursor ExecuteQuery(string aQuery, int aTimeout)
		{
			InxCursor c=null;
			ServerEngine.nxCheck(_database.ExecuteQuery(aQuery,aTimeout,out c), _database as InxErrorInt);
			return new Cursor(c);
		}

		public InxDatabase iDatabase
		{
			get{return _database;}
		}
	}
}

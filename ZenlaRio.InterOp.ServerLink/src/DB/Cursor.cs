/*
 * Copies an engine cursor into DataTables: one holds a window of its records with every value
 * stored as a string, and the other describes each field.
 */
namespace ZenlaRio.DB
{
	using System;
	using System.Data;

	using ZenlaRio.InterOp;
	using ZenlaRio.InterOp.Interfaces;
	using ZenlaRio.InterOp.Extenders;
	using ZenlaRio.InterOp.Base;



	/// <summary>
	/// Summary description for Cursor.
	/// </summary>
	public class Cursor
	{
		private InxCursor _cursor = null;
		private System.Data.DataTable dt = null;
	
		public	Cursor(InxCursor cursor)
		{
			_cursor=cursor;
		}

		public System.Data.DataTable AsDataTable(int startAt, int recCount)
		{
			System.Data.DataTable dt = new System.Data.DataTable();
			dt.Columns.Clear();
		
			for (int i=0; i < _cursor.FieldCount(); i++)
				dt.Columns.Add(_cursor.FieldName(i));
		
			// Rewinds first, so each call counts records from the first one. Afterwards the cursor
			// rests past the last record copied, or at Eof.
			_cursor.First();

			int rPos = 1;
			int rcount = 0;
			while ((!(_cursor.Eof()))&&(((recCount<1)||(rcount<recCount))))
			{
				// rPos counts records from 1. A startAt below 1 means from the start, and a
				// recCount below 1 means no limit. With startAt 3 and recCount 2, records 1 and 2
				// are skipped, records 3 and 4 are copied, and the loop then stops.
				if ((startAt<1)||(startAt<=rPos))
				{			
					System.Data.DataRow rw = dt.NewRow();
					for (int i=0; i < _cursor.FieldCount(); i++)
						rw[i]=_cursor.GetFieldByIndex(i).ToString();

					dt.Rows.Add(rw);
					rcount++;
				}
				rPos++;
				_cursor.Next();
			}
			return dt;
		}

		public System.Data.DataTable FieldsAsDataTable()
		{
			System.Data.DataTable dt = new System.Data.DataTable();
			dt.Columns.Clear();
			dt.Columns.Add("Name");
			dt.Columns.Add("Type");
			dt.Columns.Add("Length");
			dt.Columns.Add("Required");
		
			for (int i=0; i < _cursor.FieldCount(); i++)
			{
				System.Data.DataRow rw = dt.NewRow();
				rw[0]=_cursor.FieldName(i).ToString();
				// Prints the NxDataTypes member name, such as nxtInt32 for 108. A code with no
				// matching member prints as its number.
				rw[1]=((NxDataTypes)_cursor.GetFieldType(i)).ToString();
				rw[2]=_cursor.GetFieldLength(i).ToString();
				rw[3]=_cursor.GetFieldRequired(i).ToString();
				dt.Rows.Add(rw);
			}
			return dt;
		}

		public InxCursor iCursor
		{
			get{return _cursor;}
		}

	}
}

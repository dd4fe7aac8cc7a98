/*
 * Exposes an NxDataset through DbDataReader. Every value passes through the dataset's ColumnValue
 * for the current record, where a null stands for NULL; GetValue turns that null into DBNull, and
 * the typed getters convert the result with System.Convert. Close closes the dataset first and
 * then the connection, if one was given, and marks the reader closed so that later Read calls
 * throw. Only one result set is offered.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Forward-only reader over an NxDataset. The dataset's first record is current once it is
	/// built, so the first Read only reports whether there is one; later reads call Next.
	/// </summary>
	public class NxDataReader : DbDataReader
	{
		private NxDataset fDataset;
		private readonly NxBaseConnection fConnection;
		/// <summary>
		/// False until the first Read, which must not advance the dataset.
		/// </summary>
		private bool fStarted = false;
		private bool fClosed = false;

		public NxDataReader(NxDataset aDataset)
		{
			fDataset = aDataset;
		}

		/// <summary>
		/// The connection is closed together with the reader (CommandBehavior.CloseConnection).
		/// </summary>
		public NxDataReader(NxDataset aDataset, NxBaseConnection aConnection) : this(aDataset)
		{
			fConnection = aConnection;
		}

		public override bool Read()
		{
			if (fClosed)
				throw new InvalidOperationException("The reader is closed");
			if (!fStarted)
			{
				fStarted = true;
				return fDataset.RecordCount > 0;
			}
			// Later reads leave it to Next to move on and to say whether a record is there.
			return fDataset.Next();
		}

		public override void Close()
		{
			// A second Close returns at once, so the dataset and the connection are each closed
			// only once.
			if (fClosed)
				return;
			fDataset.Close();
			fClosed = true;
			if (fConnection != null)
				fConnection.Close();
		}

		public override bool NextResult()
		{
			// There is always exactly one result set.
			return false;
		}

		public override int Depth { get { return 0; } }
		public override int FieldCount { get { return fDataset.Columns.Count; } }
		public override bool HasRows { get { return fDataset.RecordCount > 0; } }
		public override bool IsClosed { get { return fClosed; } }
		public override int RecordsAffected { get { return fDataset.RecordsAffected; } }

		public override object this[int ordinal] { get { return GetValue(ordinal); } }
		public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

		public override string GetName(int ordinal)
		{
			return fDataset.Columns[ordinal].Name;
		}

		public override int GetOrdinal(string name)
		{
			// A linear, case-insensitive search; with duplicate names the first column wins, and
			// an unknown name throws IndexOutOfRangeException.
			for (int i = 0; i < FieldCount; i++)
				if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
					return i;
			throw new IndexOutOfRangeException("Column not found: " + name);
		}

		public override Type GetFieldType(int ordinal)
		{
			return fDataset.Columns[ordinal].NetType;
		}

		public override string GetDataTypeName(int ordinal)
		{
			return NxTypeConverter.SQLType(fDataset.Columns[ordinal].NxType);
		}

		public override object GetValue(int ordinal)
		{
			// NULL becomes DBNull.Value here, while IsDBNull tests the raw null from the dataset
			// directly.
			return fDataset.ColumnValue(ordinal) ?? DBNull.Value;
		}

		public override int GetValues(object[] values)
		{
			// Fills only as many slots as both the array and the row have: a 3-slot array on a
			// 5-column row gets columns 0 to 2 and a count of 3.
			int n = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < n; i++)
				values[i] = GetValue(i);
			return n;
		}

		public override bool IsDBNull(int ordinal)
		{
			return fDataset.ColumnValue(ordinal) == null;
		}

		/// <summary>
		/// The typed getters convert whatever GetValue returns, so a NULL reaches Convert as
		/// DBNull.Value, and the numeric, boolean, char and date getters then throw
		/// InvalidCastException.
		/// </summary>
		public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
		public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
		public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
		public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal)); }
		public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
		public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
		public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
		/// <summary>
		/// GetGuid casts instead of converting, so the column must hold a Guid value.
		/// </summary>
		public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
		public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
		public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
		public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
		public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal)); }

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			// The blob comes back whole from GetValue, and the requested slice is copied out of
			// it.
			return CopyPart((byte[])GetValue(ordinal), dataOffset, buffer, bufferOffset, length);
		}

		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			return CopyPart(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);
		}

		/// <summary>
		/// Copies up to length items from dataOffset on; with no buffer it gives the whole length.
		/// </summary>
		private static long CopyPart(Array data, long dataOffset, Array buffer, int bufferOffset, int length)
		{
			if (buffer == null)
				return data.Length;
			// The count is cut to what is left after dataOffset and never falls below zero: with
			// 10 items, offset 8 and length 5, 2 items are copied; with offset 12, none are.
			int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			Array.Copy(data, dataOffset, buffer, bufferOffset, count);
			return count;
		}

		public override IEnumerator GetEnumerator()
		{
			return new DbEnumerator(this);
		}

		public override DataTable GetSchemaTable()
		{
			DataTable table = new DataTable("SchemaTable");
			table.Columns.Add("ColumnName", typeof(string));
			table.Columns.Add("ColumnOrdinal", typeof(int));
			table.Columns.Add("ColumnSize", typeof(int));
			table.Columns.Add("DataType", typeof(Type));
			table.Columns.Add("BaseTableName", typeof(string));
			for (int i = 0; i < FieldCount; i++)
				table.Rows.Add(GetName(i), i, fDataset.Columns[i].Length, GetFieldType(i), fDataset.basetablename);
			return table;
		}
	}
}

// Part of the stand-in for the ZenlaRio server: a query result written in the dataset stream
// that the provider's NxDataset reads (version 2). A block is
//   first:        int 2, int end of data, records from offset 8, then the header
//                 (status, message, record count, column count, types, lengths, null-bit
//                 length, length of the names, names joined by ';')
//   continuation: int end of data, int record count, records from offset 8.
// A record is its int length, the logical record (each column at its place, as NxColumn reads
// it), the null bits (bit set = NULL), then the blobs that the logical record points at.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;
using ZenlaRio.InterOp.Interfaces;

namespace ZenlaRio.StandIn
{
	public class ResultSet
	{
		public readonly List<string> Names = new List<string>();
		public readonly List<NxDataTypes> Types = new List<NxDataTypes>();
		public readonly List<int> Lengths = new List<int>();
		public readonly List<object[]> Rows = new List<object[]>();
		public int RecordsAffected;
		private List<byte[]> fRecords;
		private int fSent;

		public static ResultSet FromReader(SqliteDataReader aReader, bool aSchemaOnly, int aRecordsAffected)
		{
			ResultSet rs = new ResultSet { RecordsAffected = aRecordsAffected };
			string[] declared = new string[aReader.FieldCount];
			for (int i = 0; i < aReader.FieldCount; i++)
			{
				rs.Names.Add(aReader.GetName(i));
				declared[i] = aReader.GetDataTypeName(i) ?? "";
			}
			while (!aSchemaOnly && aReader.Read())
			{
				object[] row = new object[aReader.FieldCount];
				for (int i = 0; i < row.Length; i++)
					row[i] = aReader.IsDBNull(i) ? null : aReader.GetValue(i);
				rs.Rows.Add(row);
			}
			for (int i = 0; i < declared.Length; i++)
			{
				NxDataTypes t = TypeOf(declared[i], rs.Rows.Select(r => r[i]).FirstOrDefault(v => v != null));
				int size = Size(declared[i]);
				rs.Types.Add(t);
				foreach (object[] row in rs.Rows)
					if (row[i] != null)
						row[i] = Convert(row[i], t);
				int longest = rs.Rows.Select(r => r[i] == null ? 0 : TextBytes(r[i], t).Length).DefaultIfEmpty(0).Max();
				rs.Lengths.Add(LengthOf(t, size, longest));
			}
			return rs;
		}

		/// <summary>
		/// The column type from the declared SQL type name, as NxTypeConverter.SQLType writes
		/// them, else from the value.
		/// </summary>
		public static NxDataTypes TypeOf(string aDeclared, object aValue)
		{
			string name = aDeclared.Split('(')[0].Trim().ToUpperInvariant();
			switch (name)
			{
				case "BOOLEAN": case "BOOL": case "BIT": return NxDataTypes.nxtBoolean;
				case "SINGLECHAR": return NxDataTypes.nxtChar;
				case "NSINGLECHAR": return NxDataTypes.nxtWideChar;
				case "BYTE": case "TINYINT": return NxDataTypes.nxtByte;
				case "WORD": return NxDataTypes.nxtWord16;
				case "DWORD": return NxDataTypes.nxtWord32;
				case "SHORTINT": return NxDataTypes.nxtInt8;
				case "SMALLINT": return NxDataTypes.nxtInt16;
				case "INTEGER": case "INT": return NxDataTypes.nxtInt32;
				case "BIGINT": return NxDataTypes.nxtInt64;
				case "AUTOINC": return NxDataTypes.nxtAutoInc;
				case "FLOAT": return NxDataTypes.nxtSingle;
				case "DOUBLE PRECISION": case "DOUBLE": case "REAL": return NxDataTypes.nxtDouble;
				case "MONEY": return NxDataTypes.nxtCurrency;
				case "DATE": return NxDataTypes.nxtDate;
				case "TIME": return NxDataTypes.nxtTime;
				case "TIMESTAMP": case "DATETIME": return NxDataTypes.nxtDateTime;
				case "BINARY LARGE OBJECT": case "BLOB": return NxDataTypes.nxtBlob;
				case "CHARACTER LARGE OBJECT": case "CLOB": case "TEXT": return NxDataTypes.nxtBlobMemo;
				case "IMAGE": return NxDataTypes.nxtBlobGraphic;
				case "NATIONAL CHARACTER LARGE OBJECT": case "NCLOB": return NxDataTypes.nxtBlobWideMemo;
				case "BYTEARRAY": return NxDataTypes.nxtByteArray;
				case "SHORTSTRING": return NxDataTypes.nxtShortString;
				case "CHARACTER VARYING": case "VARCHAR": return NxDataTypes.nxtNullString;
				case "NATIONAL CHARACTER VARYING": case "NVARCHAR": return NxDataTypes.nxtWideString;
				case "RECREV": return NxDataTypes.nxtRecRev;
				case "GUID": return NxDataTypes.nxtGUID;
				case "DECIMAL": case "NUMERIC": return NxDataTypes.nxtBCD;
				case "CHARACTER": case "CHAR": return NxDataTypes.nxtNullStringFixed;
				case "NATIONAL CHARACTER": case "NCHAR": return NxDataTypes.nxtWideStringFixed;
			}
			if (aValue is long || aValue is int) return NxDataTypes.nxtInt64;
			if (aValue is double) return NxDataTypes.nxtDouble;
			if (aValue is decimal) return NxDataTypes.nxtBCD;
			if (aValue is bool) return NxDataTypes.nxtBoolean;
			if (aValue is DateTime) return NxDataTypes.nxtDateTime;
			if (aValue is Guid) return NxDataTypes.nxtGUID;
			if (aValue is byte[]) return NxDataTypes.nxtBlob;
			return NxDataTypes.nxtNullString;
		}

		private static int Size(string aDeclared)
		{
			int open = aDeclared.IndexOf('(');
			int size;
			return open >= 0 && int.TryParse(aDeclared.Substring(open + 1).Split(',', ')')[0], out size) ? size : 0;
		}

		/// <summary>
		/// A value as the .NET type that the column's type writes.
		/// </summary>
		public static object Convert(object v, NxDataTypes t)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			switch (t)
			{
				case NxDataTypes.nxtBoolean: return v is string ? bool.Parse((string)v) : System.Convert.ToBoolean(v, inv);
				case NxDataTypes.nxtByte: case NxDataTypes.nxtWord16: case NxDataTypes.nxtWord32: case NxDataTypes.nxtInt8:
				case NxDataTypes.nxtInt16: case NxDataTypes.nxtInt32: case NxDataTypes.nxtInt64: case NxDataTypes.nxtAutoInc:
				case NxDataTypes.nxtRecRev:
					return System.Convert.ToInt64(v, inv);
				case NxDataTypes.nxtSingle: case NxDataTypes.nxtDouble: return System.Convert.ToDouble(v, inv);
				case NxDataTypes.nxtCurrency: case NxDataTypes.nxtBCD: return System.Convert.ToDecimal(v, inv);
				case NxDataTypes.nxtDate: case NxDataTypes.nxtTime: case NxDataTypes.nxtDateTime: return System.Convert.ToDateTime(v, inv);
				case NxDataTypes.nxtGUID: return v is Guid ? v : v is byte[] ? new Guid((byte[])v) : new Guid(v.ToString());
				case NxDataTypes.nxtBlob: case NxDataTypes.nxtBlobGraphic: case NxDataTypes.nxtByteArray:
					return v as byte[] ?? Encoding.Default.GetBytes(System.Convert.ToString(v, inv));
				default:
					return v is byte[] ? Encoding.Default.GetString((byte[])v) : System.Convert.ToString(v, inv);
			}
		}

		/// <summary>
		/// The bytes of a text or byte-array value in the record, without a terminator.
		/// </summary>
		private static byte[] TextBytes(object v, NxDataTypes t)
		{
			switch (t)
			{
				case NxDataTypes.nxtNullString: case NxDataTypes.nxtNullStringFixed: case NxDataTypes.nxtShortString: case NxDataTypes.nxtChar:
				case NxDataTypes.nxtBlobMemo:
					return Encoding.Default.GetBytes((string)v);
				case NxDataTypes.nxtWideString: case NxDataTypes.nxtWideStringFixed: case NxDataTypes.nxtWideChar:
				case NxDataTypes.nxtBlobWideMemo:
					return Encoding.Unicode.GetBytes((string)v);
				case NxDataTypes.nxtByteArray: case NxDataTypes.nxtBlob: case NxDataTypes.nxtBlobGraphic:
					return (byte[])v;
				default:
					return new byte[0];
			}
		}

		/// <summary>
		/// The column length in the header: for texts the longest value with its terminator.
		/// </summary>
		private static int LengthOf(NxDataTypes t, int aDeclared, int aLongest)
		{
			switch (t)
			{
				case NxDataTypes.nxtNullString: case NxDataTypes.nxtNullStringFixed: return Math.Max(aDeclared, aLongest) + 1;
				case NxDataTypes.nxtWideString: case NxDataTypes.nxtWideStringFixed: return Math.Max(2 * aDeclared, aLongest) + 2;
				case NxDataTypes.nxtShortString: return Math.Min(Math.Max(aDeclared, aLongest), 255) + 1;
				case NxDataTypes.nxtByteArray: return Math.Max(Math.Max(aDeclared, aLongest), 1);
				default: return 0;
			}
		}

		/// <summary>
		/// Bytes a column takes in the logical record, as NxColumn.PhysicalLength counts them.
		/// </summary>
		private static int PhysicalLength(NxDataTypes t, int aLength)
		{
			switch (t)
			{
				case NxDataTypes.nxtBoolean: case NxDataTypes.nxtChar: case NxDataTypes.nxtByte: case NxDataTypes.nxtInt8: return 1;
				case NxDataTypes.nxtWideChar: case NxDataTypes.nxtWord16: case NxDataTypes.nxtInt16: return 2;
				case NxDataTypes.nxtInt64: case NxDataTypes.nxtDouble: case NxDataTypes.nxtCurrency: case NxDataTypes.nxtDateTime:
				case NxDataTypes.nxtInterval:
					return 8;
				case NxDataTypes.nxtGUID: case NxDataTypes.nxtBCD: return 16;
				case NxDataTypes.nxtNullString: case NxDataTypes.nxtNullStringFixed: case NxDataTypes.nxtWideString:
				case NxDataTypes.nxtWideStringFixed: case NxDataTypes.nxtShortString: case NxDataTypes.nxtByteArray:
					return aLength;
				default: return 4;
			}
		}

		private int NullBitLength { get { return Types.Count / 8 + 1 + 5; } }

		private List<byte[]> Records()
		{
			if (fRecords != null)
				return fRecords;
			int[] positions = new int[Types.Count];
			int logical = 0;
			for (int i = 0; i < Types.Count; i++)
			{
				positions[i] = logical;
				logical += PhysicalLength(Types[i], Lengths[i]);
			}
			logical = Math.Max((logical + 3) / 4 * 4, NullBitLength);
			fRecords = Rows.Select(r => Record(r, positions, logical)).ToList();
			return fRecords;
		}

		private byte[] Record(object[] aRow, int[] aPositions, int aLogical)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(0);
			w.Write(new byte[aLogical + NullBitLength]);
			for (int i = 0; i < aRow.Length; i++)
			{
				object v = aRow[i];
				if (v == null)
				{
					ms.Position = 4 + aLogical + i / 8;
					int bits = ms.ReadByte();
					ms.Position--;
					w.Write((byte)(bits | (1 << (i % 8))));
					continue;
				}
				ms.Position = 4 + aPositions[i];
				NxDataTypes t = Types[i];
				switch (t)
				{
					case NxDataTypes.nxtBoolean: w.Write((bool)v ? (byte)1 : (byte)0); break;
					case NxDataTypes.nxtByte: case NxDataTypes.nxtInt8: w.Write((byte)(long)v); break;
					case NxDataTypes.nxtWord16: case NxDataTypes.nxtInt16: w.Write((short)(long)v); break;
					case NxDataTypes.nxtInt64: w.Write((long)v); break;
					case NxDataTypes.nxtWord32: case NxDataTypes.nxtInt32: case NxDataTypes.nxtAutoInc: case NxDataTypes.nxtRecRev:
						w.Write((int)(long)v); break;
					case NxDataTypes.nxtSingle: w.Write((float)(double)v); break;
					case NxDataTypes.nxtDouble: w.Write((double)v); break;
					case NxDataTypes.nxtCurrency: w.Write((long)((decimal)v * 10000m)); break;
					case NxDataTypes.nxtBCD: foreach (int part in decimal.GetBits((decimal)v)) w.Write(part); break;
					case NxDataTypes.nxtDate: w.Write((int)(((DateTime)v).Ticks / TimeSpan.TicksPerDay) + 1); break;
					case NxDataTypes.nxtTime: w.Write((int)((DateTime)v).TimeOfDay.TotalMilliseconds); break;
					case NxDataTypes.nxtDateTime: w.Write((double)(((DateTime)v).Ticks / 10000 + 86400000L)); break;
					case NxDataTypes.nxtGUID: w.Write(((Guid)v).ToByteArray()); break;
					case NxDataTypes.nxtShortString:
						byte[] s = TextBytes(v, t);
						w.Write((byte)Math.Min(s.Length, 255));
						w.Write(s, 0, Math.Min(s.Length, 255));
						break;
					case NxDataTypes.nxtBlob: case NxDataTypes.nxtBlobGraphic: case NxDataTypes.nxtBlobMemo: case NxDataTypes.nxtBlobWideMemo:
						w.Write((int)ms.Length);
						ms.Position = ms.Length;
						byte[] blob = TextBytes(v, t);
						w.Write(blob.Length);
						w.Write(blob);
						break;
					default:
						byte[] text = TextBytes(v, t);
						w.Write(text, 0, Math.Min(text.Length, PhysicalLength(t, Lengths[i])));
						break;
				}
			}
			ms.Position = 0;
			w.Write((int)ms.Length - 4);
			return ms.ToArray();
		}

		/// <summary>
		/// Takes the records that fit in aBufSize (one at least), writing them to w.
		/// </summary>
		private void WriteRecords(BinaryWriter w, int aBufSize)
		{
			List<byte[]> records = Records();
			int size = 0;
			while (fSent < records.Count && (size == 0 || size + records[fSent].Length <= aBufSize))
			{
				size += records[fSent].Length;
				w.Write(records[fSent++]);
			}
		}

		public byte[] FirstBlock(int aBufSize)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(2);
			w.Write(0);
			WriteRecords(w, aBufSize);
			int end = (int)ms.Length;
			w.Write(0);
			w.Write(0);
			w.Write(Types.Count > 0 ? Rows.Count : RecordsAffected);
			w.Write(Types.Count);
			foreach (NxDataTypes t in Types) w.Write((int)t);
			foreach (int l in Lengths) w.Write(l);
			w.Write(NullBitLength);
			byte[] names = Encoding.Default.GetBytes(string.Join(";", Names));
			w.Write(names.Length);
			w.Write(names);
			ms.Position = 4;
			w.Write(end);
			return ms.ToArray();
		}

		public byte[] NextBlock(int aBufSize)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(0);
			w.Write(Rows.Count);
			WriteRecords(w, aBufSize);
			ms.Position = 0;
			w.Write((int)ms.Length);
			return ms.ToArray();
		}
	}
}

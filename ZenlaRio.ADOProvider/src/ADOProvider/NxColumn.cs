/*
 * Describes one result column and decodes its value straight from a record buffer. Init fills in
 * the fixed facts, Position is set from outside, and PhysicalLength gives the bytes each type
 * occupies in the logical record. Value checks the dataset's NullBitArray first, then moves the
 * shared nxReader to the column's bytes and reads them according to NxType. The dataset owns both
 * the columns and the null bits, so its null bits must describe the record being read when Value
 * is called.
 */
using System;
using ZenlaRio.Tools;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// One column of an NxDataset: its place in the logical record and how its value is read.
	/// A record is its 4-byte length, the logical record with each column at its Position, then
	/// the null bits. Blob columns hold the offset, from the record's start, of a 4-byte length
	/// and the blob's bytes behind the null bits; offset 0 means the blob was not sent.
	/// </summary>
	public class NxColumn
	{
		/// <summary>
		/// The owning dataset, whose current NullBitArray Value reads on every call.
		/// </summary>
		private readonly NxDataset fDataset;
		private int fIndex;
		private string fName;
		private NxDataTypes fNxType;
		private int fLength;

		public NxColumn(NxDataset aDataset)
		{
			fDataset = aDataset;
		}

		public void Init(int aIndex, string aName, NxDataTypes aType, int aLength)
		{
			fIndex = aIndex;
			fName = aName;
			fNxType = aType;
			fLength = aLength;
		}

		public int Index { get { return fIndex; } }
		public string Name { get { return fName; } }
		public NxDataTypes NxType { get { return fNxType; } }
		public int Length { get { return fLength; } }
		/// <summary>
		/// Offset of the column inside the logical record, not counting the record's 4-byte length
		/// prefix; Value adds that 4 itself.
		/// </summary>
		public int Position { get; set; }

		public bool Visible
		{
			get { return fNxType != NxDataTypes.nxtInvisible; }
		}

		public Type NetType
		{
			get
			{
				Type t;
				// Only the type coming back through the out parameter is used here.
				NxTypeConverter.MapNxType(fNxType, fLength, out t);
				return t;
			}
		}

		/// <summary>
		/// Bytes the column takes in the logical record.
		/// </summary>
		public int PhysicalLength
		{
			get
			{
				switch (fNxType)
				{
					case NxDataTypes.nxtBoolean:
					case NxDataTypes.nxtChar:
					case NxDataTypes.nxtByte:
					case NxDataTypes.nxtInt8:
						return 1;
					case NxDataTypes.nxtWideChar:
					case NxDataTypes.nxtWord16:
					case NxDataTypes.nxtInt16:
						return 2;
					case NxDataTypes.nxtWord32:
					case NxDataTypes.nxtInt32:
					case NxDataTypes.nxtAutoInc:
					case NxDataTypes.nxtSingle:
					case NxDataTypes.nxtDate:
					case NxDataTypes.nxtTime:
					case NxDataTypes.nxtRecRev:
					// Blob kinds take 4 bytes here because the logical record holds only the
					// blob's offset, not its bytes.
					case NxDataTypes.nxtBlob:
					case NxDataTypes.nxtBlobMemo:
					case NxDataTypes.nxtBlobGraphic:
					case NxDataTypes.nxtBlobWideMemo:
						return 4;
					case NxDataTypes.nxtInt64:
					case NxDataTypes.nxtDouble:
					case NxDataTypes.nxtCurrency:
					case NxDataTypes.nxtDateTime:
					case NxDataTypes.nxtInterval:
						return 8;
					case NxDataTypes.nxtExtended:
						return 10;
					case NxDataTypes.nxtGUID:
					case NxDataTypes.nxtBCD:
						return 16;
					// String and byte-array types, and any type not listed above, take their
					// declared Length.
					default:
						return fLength;
				}
			}
		}

		/// <summary>
		/// The column's value in the record at recordPosition, or null for a NULL.
		/// </summary>
		public object Value(nxReader aReader, int recordPosition)
		{
			// A column index past the end of the null bits, or no null bits at all, counts as not
			// NULL.
			if (fDataset.NullBitArray != null && fIndex < fDataset.NullBitArray.Length && fDataset.NullBitArray[fIndex])
				return null;

			// The 4 skips the record's length prefix, so a record at 100 with a column at Position
			// 8 is read from 112.
			aReader.Position = recordPosition + 4 + Position;
			switch (fNxType)
			{
				case NxDataTypes.nxtBoolean: return aReader.ReadByte() != 0;
				case NxDataTypes.nxtChar: return aReader.ReadString(1);
				case NxDataTypes.nxtWideChar: return aReader.ReadWideChar().ToString();
				case NxDataTypes.nxtByte: return aReader.ReadByte();
				case NxDataTypes.nxtWord16: return aReader.ReadUInt16();
				case NxDataTypes.nxtWord32:
				case NxDataTypes.nxtAutoInc:
				case NxDataTypes.nxtRecRev: return aReader.ReadUInt32();
				case NxDataTypes.nxtInt8: return aReader.ReadSByte();
				case NxDataTypes.nxtInt16: return aReader.ReadInt16();
				case NxDataTypes.nxtInt32: return aReader.ReadInt32();
				case NxDataTypes.nxtInt64: return aReader.ReadInt64();
				case NxDataTypes.nxtSingle: return aReader.ReadSingle();
				case NxDataTypes.nxtDouble:
				case NxDataTypes.nxtInterval: return aReader.ReadDouble();
				case NxDataTypes.nxtExtended: return aReader.ReadExtended();
				// Currency is stored as a 64-bit integer scaled by 10000, so a stored 12345
				// becomes 1.2345.
				case NxDataTypes.nxtCurrency: return aReader.ReadInt64() / 10000m;
				// The four ints fill System.Decimal's low, middle and high 32 bits and then its
				// flags word holding scale and sign, in that order.
				case NxDataTypes.nxtBCD: return new decimal(new int[] { aReader.ReadInt32(), aReader.ReadInt32(), aReader.ReadInt32(), aReader.ReadInt32() });
				case NxDataTypes.nxtDate: return aReader.ReadDate();
				case NxDataTypes.nxtTime: return aReader.ReadTime();
				case NxDataTypes.nxtDateTime: return aReader.ReadDateTime();
				case NxDataTypes.nxtGUID: return new Guid(aReader.ReadBytes(16));
				case NxDataTypes.nxtByteArray: return aReader.ReadBytes(fLength);
				case NxDataTypes.nxtShortString: return aReader.ReadShortString(fLength);
				case NxDataTypes.nxtNullString:
				case NxDataTypes.nxtNullStringFixed: return aReader.ReadNullString(fLength);
				case NxDataTypes.nxtWideString: return aReader.ReadWideString(fLength);
				case NxDataTypes.nxtWideStringFixed: return aReader.ReadWideStringFixed(fLength);
				case NxDataTypes.nxtBlob:
				case NxDataTypes.nxtBlobGraphic:
				case NxDataTypes.nxtBlobMemo:
				case NxDataTypes.nxtBlobWideMemo:
					// Blob offsets count from the record's start rather than from after the length
					// prefix, so only recordPosition is added.
					int offset = aReader.ReadInt32();
					if (offset == 0)
						return null;
					aReader.Position = recordPosition + offset;
					byte[] blob = aReader.ReadBlob();
					// Memo bytes are decoded with the platform's default code page and wide memos
					// as UTF-16 little-endian; the other blob kinds come back as raw bytes.
					if (fNxType == NxDataTypes.nxtBlobMemo)
						return System.Text.Encoding.Default.GetString(blob);
					if (fNxType == NxDataTypes.nxtBlobWideMemo)
						return System.Text.Encoding.Unicode.GetString(blob);
					return blob;
				default:
					// Types without a case here are returned as their declared Length of raw
					// bytes.
					return aReader.ReadBytes(fLength);
			}
		}
	}
}

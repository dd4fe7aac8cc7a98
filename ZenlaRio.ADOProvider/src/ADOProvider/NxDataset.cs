using System;
using System.IO;
using ZenlaRio.Tools;
using System.Collections;

namespace ZenlaRio.ADOProvider
{
	public class NxDataset
	{
		private long nxStatementID = -1;
		private NxColumns fColumns = null;
		private ZenlaRio.Tools.nxReader fReader = null;
		private System.IO.MemoryStream fStream = null;
		private byte[] fBuffer = null;
		private int fBufSize = 0;
		private long fDataBlockPosition = 0;
		private bool fIncludesBlobs;
		public string basetablename = "";
		public string Cmd = "";

		public ZenlaRio.ADOProvider.NxBaseConnection Connection
		{
			get { return fProxy.m_Connection; }
		}

		public bool IncludesBlobs
		{
			get { return  fIncludesBlobs; }
		}

		// Loose columns
	
		private int fColumnCount = 0;
		private int fDataBlockSize = 0;
		private int fRecordCount = 0;
		private int StreamVersion;

		// Current record
	
		private int fCurrentRecordPosition = 0;
		private int fCurrentRecordSize = 0;

		// Moving around

		private int fRecordsAffected = 0;

		// Records

		private int fLogicalRecordLength = 0;

		// Misc

		private int fRecNo = 0;

		// Closing

		private bool fClosed = false;

		// Proxy

		protected NxDatasetProxy fProxy = null;

		/// <summary>
		/// Field for storing null data
		/// </summary>
		
		public BitArray NullBitArray;
		
		/// <summary>
		/// Current record position in the memory stream
		/// </summary>
		public int CurrentRecordPosition { 
			get { return fCurrentRecordPosition; }
		}

		/// <summary>
		/// Logical length of record including 
		/// null column data - but excluding blob data
		/// (varchars,null strongs and blobs)
		/// </summary>
		public int LogicalRecordLength {
			get { return fLogicalRecordLength; }
		}
	
		/// <summary>
		/// Length of current record
		/// </summary>
		public int CurrentRecordSize { 
			get { return fCurrentRecordSize; }
		}

		/// <summary>
		/// Records affected by command
		/// </summary>
		public int RecordsAffected { 
			get { return fRecordsAffected; }
		}

		/// <summary>
		/// Result columns
		/// </summary>
		public NxColumns Columns {
			get { return fColumns; }
		}

		/// <summary>
		/// Number of result columns
		/// </summary>
		public int ColumnCount { 
			get { return fColumnCount; }
		}

		/// <summary>
		/// Get a column contents
		/// </summary>
		public object ColumnValue(int column)
		{
			
			object lResult  = Columns[(column)].Value(fReader, CurrentRecordPosition);

			if (lResult != null)
			{
				/// pad result to fill the fixed length column
				switch (Columns[(column)].NxType)
				{
					case NxDataTypes.nxtNullStringFixed :
					{
						// The fixed length counts one terminator byte, so length 11 pads to 10
						// characters; wide strings use 2 bytes per character, so 22 also pads to
						// 10.
						lResult = lResult.ToString().PadRight(Columns[(column)].Length-1,' ');
						break;
					}
					case NxDataTypes.nxtWideStringFixed :
					{
						lResult = lResult.ToString().PadRight(Columns[(column)].Length / 2 - 1,' ');
						break;
					}
				}

			}

			return lResult;
		}

		/// <summary>
		/// Record count
		/// </summary>
		public int RecordCount {
			get {return fRecordCount;}
			set {fRecordCount = value;}
		}
	
		// Constructors
	
		public NxDataset(long anxStatementID, string aCommand, NxDatasetProxy aProxy, ref byte[] aBuffer, int aBufSize, bool aIncludeBlobData)
		{
			nxStatementID = anxStatementID;
			Cmd = aCommand;
			this.fProxy = aProxy;

			fRecNo = 0;
			fClosed = false;
			fIncludesBlobs = aIncludeBlobData;

			Init(ref aBuffer, aBufSize);
		}

		public NxDataset(long anxStatementID, string aCommand, ref byte[] aBuffer, int aBufSize, bool aIncludeBlobData)
		{
			nxStatementID = anxStatementID;
			Cmd = aCommand;
			fRecNo = 0;
			fIncludesBlobs = aIncludeBlobData;
			Init(ref aBuffer, aBufSize);
		}

		// Destructors

		~NxDataset()
		{
			fStream.Close();
			fStream.Dispose();
			Array.Resize<byte>(ref fBuffer, 0);
			fBuffer = null;

			if (!fClosed) Close();
		}

		public void Close()
		{
			// Frees the statement on the server, where a proxy holds it, and marks this dataset
			// closed with id -1.
			if (fProxy != null)
				fProxy.FreeStatement(nxStatementID);
			nxStatementID = -1;
			fClosed = true;
		}

		/// <summary>
		/// Gets the base tablename of a select statement
		/// </summary>
		public  void FindBaseTableName()
		{
			// Overcome limitations for tokenizing. ie remove all line feeds and other scanner codes.
			string cmd = Cmd.Trim().ToLower().Replace("\r", " ").Replace("\n", " ").Replace("#t 10000", "");
			string token = "";
			string state ="";

			// Also true when ';' is the first character. Appending guarantees at least one ';', so
			// the next check reads a single ';' that is both first and last as one statement.
			if (cmd.IndexOf(';')<1)
			{
				cmd += ";";
			}

			// Only single statements that mention select are examined; otherwise basetablename is
			// left as it is.
			if (cmd.IndexOf(';') == cmd.LastIndexOf(';') && (cmd.IndexOf("select")>= 0))
			{
				NXTokenizer tokenizer = new NXTokenizer(cmd);
				token = tokenizer.NextToken();
				
				state = "start";
				while ( (token != null) && (state != "invalid")) 
				{
					switch (state)
					{
						// nothing found yet...
						case "start" :
							while ((token != null) && (token != "select") && (token != "update") && (token != "insert") && (token != "delete") && (token != "create") && (token != "drop"))
								token = tokenizer.NextToken();
							if (token != null)
							{
								if (token == "select") 
								{
									state = "select";
								}
								else
								{
									state = "invalid";	// wont work for base table name.
								}}
							break;

						// a select statement was found
						case "select" :
							while ((token != null) && (token != "select") && (token != "from"))
								token = tokenizer.NextToken();
					
							if (token != null)
							{
								if (token == "select")
								{
									// sub query. wont work for base table name.
									state = "invalid";
								}
								else if (token == "from")
								{
									state = "tableselection";
								}
							}
							break;


						case "tableselection" :
							// tableselection, could just be a name, a prefix with name or alias, or could be the result from a union join query.
							basetablename = token;
							// A prefixed name such as "db.orders" keeps only the part after the
							// first dot.
							if (basetablename.IndexOf(".")>0)
							{
								// .abs
								basetablename = basetablename.Substring(basetablename.IndexOf(".") + 1);
							}

							token = tokenizer.NextToken();
							// A following token that starts with a dot replaces the name with the
							// text after that dot.
							if ((token != null) && (token.IndexOf(".")== 0))
							{
								// abc .abc
								basetablename = token.Substring(1);
								token = tokenizer.NextToken();
							}

							while ((token != null) && (state == "tableselection"))
							{
								if (token == "join")
								{
									// invalid 
									state = "invalid";
								}
								else if (token == ",")
								{
									// invalid 
									state = "invalid";
								}
								else if (token == "where") 
								{
									// valid
									state = "valid";
								}
								token = tokenizer.NextToken();
							}
					
							// A join or a comma means more than one source table, so no base table
							// name is reported. Otherwise the name is kept and the state is set to
							// invalid only to end the outer loop.
							if (state == "invalid") 
							{
								// some sort of results
								basetablename = "";
							}
							else
							{
								state = "invalid";
							}
							break;
					}
					// Every state moves one more token forward before the next pass.
					token = tokenizer.NextToken();
				}
			}

		}
		// Methods

		protected void Init(ref byte[] aBuffer, int aBufSize)
		{

			// Needs only Cmd, so it runs before the buffer is parsed.
			FindBaseTableName();

			fBufSize = aBufSize;
			fBuffer = aBuffer;

			// Track stream
			fStream = new System.IO.MemoryStream(aBuffer);
			fStream.Position = 0;

			// Get a reader
			fReader = new ZenlaRio.Tools.nxReader(fStream);

			// Get stream version;
			StreamVersion = fReader.ReadInt32();

			// Scan the stream
			int version = StreamVersion;
			switch (version)
			{
				case 2:
					InitVersion2(ref aBuffer, aBufSize, false);
					break;
			
				default:
			
					// Only stream version 2 is understood; the version is kept so later blocks are
					// parsed the same way.
					throw (new System.Exception("Invalid Data Stream"));
			}
	
			// Next record if available
			if (fRecordCount>0) fRecNo++;
		}

		private void InitVersion2(ref byte[] aBuffer, int aBufSize, bool DataBlockOnly)
		{

			fDataBlockPosition = 0;

			if (!DataBlockOnly) 
			{		
				fDataBlockSize = fReader.ReadInt32();
				fDataBlockPosition = 8;

				if (fDataBlockSize != 0)
				{
					// The column header follows the data block, so jump past it; the block itself
					// starts at offset 8, after the version and block size. With size 0 the header
					// follows directly at offset 8.
					fStream.Position = fDataBlockSize;
				} 

				fReader = new ZenlaRio.Tools.nxReader(fStream);

				// old style header
				fReader.ReadInt32();// Status 
				fReader.ReadInt32();// Message

				// new style header
				fRecordCount = fReader.ReadInt32();
			
				int columncount = fReader.ReadInt32();

				NxDataTypes[] lColTypes = new NxDataTypes[columncount];
				for (int i = 0; i < columncount; i++) 
				{
					lColTypes[i] = (NxDataTypes)fReader.ReadInt32();	
				}

				int[] lLen = new int[columncount];
				for (int i = 0; i < columncount; i++) 
				{
					lLen[i] = fReader.ReadInt32();
				}
			
				int nullBitArrayLength = fReader.ReadInt32();
				int headername_length = fReader.ReadInt32();

				string[] lColNames = null;
				if (headername_length>0)
				{
					lColNames = fReader.ReadString(headername_length).Split(';');
				}

				// Set up datasets
				// scrambled records are not returned from sqlserver. have to use it for ado.net
				fRecordsAffected = RecordCount;
				// Without columns no records are read, so Next returns false at once; records
				// affected keeps the header count.
				if (columncount == 0) RecordCount = 0;

				fColumns = new NxColumns(this, columncount);
				fColumnCount = columncount;
						
				// move header columns
				for (int i = 0; i < columncount; i++) 
				{
					Columns.InternalColumn(i).Init(i, lColNames == null ? "" : lColNames[i], lColTypes[i], lLen[i]);
				}

				// Work out logical record size
				fLogicalRecordLength = Columns.nxCalcColumns() - 1  ;
				// round up to nearest dword
				fLogicalRecordLength = ((fLogicalRecordLength + 3) / 4) * 4;
				if (fLogicalRecordLength < nullBitArrayLength) 
				{
					fLogicalRecordLength = nullBitArrayLength;
				}

			} 
			else 
			{
				// Track stream
				fBufSize = aBufSize;
				fStream = new System.IO.MemoryStream(aBuffer);
				fStream.Position = 0;

				// Get a reader
				fReader = new ZenlaRio.Tools.nxReader(fStream);

				// A continuation block holds only the block size and the records affected before
				// its records, which again start at offset 8.
				fDataBlockSize = fReader.ReadInt32();

				// new style header
				fRecordsAffected = fReader.ReadInt32();

				fDataBlockPosition = 8;
			}

			// Go to beginning of data block
			fStream.Position = fDataBlockPosition;
			fReader = new ZenlaRio.Tools.nxReader(fStream);

			// Bypass initial stuff - record length
			fCurrentRecordPosition = (int) fDataBlockPosition;
			// When the data start is at or past the block end, the block is empty and there is no
			// current record.
			if (fDataBlockPosition < fDataBlockSize)
			{
				fCurrentRecordSize = fReader.ReadInt32();

				// Initialize the Null Bit Array
				SetNullBitArray();
			
			} 
			else 
			{
				fCurrentRecordSize = 0;
			}
		}

		// Gets the binary null data from the record
		protected void SetNullBitArray()
		{
			// Get validy bit array
			long lSavedPos = fReader.BaseStream.Position;
			// A record is a 4-byte length, then the logical record, then the null bits. Ten
			// columns read 10/8+1+5 = 7 bytes. The position is restored so the reader stays just
			// after the length.
			fReader.BaseStream.Position = CurrentRecordPosition + 4 + LogicalRecordLength;
			NullBitArray = new BitArray(fReader.ReadBytes(ColumnCount / 8 + 1 + 5));
			fReader.BaseStream.Position = lSavedPos;
		}

		/// <summary>
		/// Advance to the next record.
		/// </summary>
		public bool Next()
		{
			// Reading stops at RecordCount even if the block holds more bytes.
			if (fRecNo >= fRecordCount) return false;

			// Get new record position
			fCurrentRecordPosition = fCurrentRecordPosition + fCurrentRecordSize + 4;

			if (fCurrentRecordPosition < fDataBlockSize)
			{
				// Get next record
				fReader.BaseStream.Position = fCurrentRecordPosition;
				fCurrentRecordSize = fReader.ReadInt32();

				// Next record
				fRecNo++;

				// Initialize the Null Bit Array
				SetNullBitArray();
			}
			else
			{
				// Must fetch next block					

				byte[] lBuffer = null;

				// The next block is requested with the same buffer size and blob flag as the
				// first, and its first record becomes current.
				fProxy.ReadNextJunk(this.nxStatementID, this.fBufSize, out lBuffer, fIncludesBlobs);
				fRecNo++;

				// Scan the stream
				int version = StreamVersion;

				switch (version)
				{
					case 2:
						InitVersion2(ref lBuffer, lBuffer.Length, true);
						break;
			
					default:			
						throw (new System.Exception("Invalid Data Stream"));
				}
			}

			// False when a fetched block holds no record.
			return fCurrentRecordPosition < fDataBlockSize;
		}
	}
}

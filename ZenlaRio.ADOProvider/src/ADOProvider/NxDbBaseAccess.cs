using System;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Base of the database access layers (TCP, native connector, in-process interface). Each call
	/// returns a result code; a negative one is turned into an exception by NxDatasetProxy.nxCheck.
	/// </summary>
	public abstract class NxDbBaseAccess
	{
		/// <summary>
		/// Message of the last failure seen by the layer itself, read by nxCheck for code -99.
		/// </summary>
		internal string fLastError = "";

		public virtual bool HasConnection()
		{
			return true;
		}

		public virtual long GetCatalog(string DBEngine, string aType, out string Engines)
		{
			throw new Exception("NxDbBaseAccess: 'GetCatalog' call not supported in this mode (Method: GetCatalog)");
		}

		public virtual long GetRecords(long aStatementID, ref int RecordCount, ref int BufSize, byte[] Buffer)
		{
			throw new Exception("NxDbBaseAccess: 'GetRecords' call not supported in this mode (Method: GetRecords)");
		}

		public abstract long GetCatalog(long aConnectionID, string aType, out string Catalogue);
		public abstract long GetDBEngines(out string Engines);
		public abstract long CreateConnection(NxDbConnectionStringBuilder aConnectParams);
		public abstract long OpenConnection(long aConnectionID);
		public abstract long CloseConnection(long aConnectionID);
		public abstract long FreeConnection(long aConnectionID);
		public abstract long SetParam(long aStatementID, byte[] ParameterName, byte ParameterType, int aLength, byte[] aData, bool IsNull);
		public abstract long GetLastError(long aConnectionID, out string aValue);
		public abstract long CreateStatement(long aConnectionID);
		public abstract long FreeStatement(long aStatementID);
		public abstract long StartTransaction(long aConnectionID);
		public abstract long Rollback(long aConnectionID);
		public abstract long Commit(long aConnectionID);
		public abstract long ExecuteStatementEx(string aConnectionString, long aStatementID, string aCMD, bool IncludeBlobs, ref int BufSize, out byte[] Buffer, NxParameterCollection parameters);
		public abstract long GetRecordsEx(long aStatementID, bool IncludeBlobs, int BufSize, out byte[] Buffer);
	}

	/// <summary>
	/// kernel32 entry points that the native access layers load the connector with.
	/// </summary>
	internal static class NativeMethods
	{
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern IntPtr LoadLibrary(string lpFileName);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		internal static extern bool FreeLibrary(IntPtr hModule);
	}
}

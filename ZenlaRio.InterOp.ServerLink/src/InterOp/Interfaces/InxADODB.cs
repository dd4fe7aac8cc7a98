/*
 * Declares the COM interfaces through which managed code reaches the engine's server object and
 * its connection and statement calls. Because they are IUnknown-based, each method is called by
 * its slot, so member order must match the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenlaRio.InterOp.Interfaces
{
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("090A8646-79F1-4B8B-8F93-6114F3EEEAD8")]
	public interface InxServerEngine 
	{
		int	GetSession(string aUserName, string aPassWord, int aTimeOut, out InxSession session);
		int	GetADOInterface(out INxADOInterfaceDB session);
	}


	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("090A8646-79F1-4B8B-8F93-6114F3EFEAD8")]
	public interface INxADOInterfaceDB 
	{
		/// <summary>
		/// Strings marked LPStr pass as ANSI char pointers. The long results and IDs are 64-bit in
		/// C#.
		/// </summary>
		long CreateConnection([MarshalAs(UnmanagedType.LPStr)] string aConnectString);
		long OpenConnection(long aConnectionID);
		long CloseConnection(long aConnectionID);
		long SetParam(long aStatementID, [In] byte[] ParameterName, byte ParameterType, int aLength, [In] byte[] aData, bool IsNull);
		/// <summary>
		/// BufSize goes by ref so the callee can write a size back alongside the byte buffer.
		/// </summary>
		long GetLastError(long aConnectionID, [In] byte[] Buffer, ref int BufSize);
		long CreateStatement(long aConnectionID);
		long FreeStatement(long aStatementID);
		long FreeConnection(long aConnectionID);
		long StartTransaction(long aConnectionID);
		long Rollback(long aConnectionID);
		long Commit(long aConnectionID);

		long ExecuteStatementBatch(long aStatementID, [MarshalAs(UnmanagedType.LPStr)] string aCMD, bool IncludeBlobs, 
			ref int BufSize, [In] byte[] Buffer);

		long GetRecordsBatch(long aStatementID, bool IncludeBlobs, ref int BufSize, [In] byte[] Buffer);
	}


}

// Part of the stand-in for the ZenlaRio server: the in-process ADO interface that a provider
// running inside the host reaches through NxInterfaceDB (UseInterfaceIfAvailable=true). It runs
// statements on the same Engine as TCP. The public methods take the forms the provider's
// _INxADOInterfaceDB calls (results in unmanaged memory, freed at the statement's next batch or
// when it is freed); INxADOInterfaceDB is answered with buffers the caller hands in. Failures are
// thrown, and GetLastError gives their reason.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Text;
using ZenlaRio.InterOp.Interfaces;

namespace ZenlaRio.StandIn
{
	public class AdoInterface : INxADOInterfaceDB
	{
		private readonly Engine fEngine;
		private readonly Dictionary<long, IntPtr> fHandedOut = new Dictionary<long, IntPtr>();

		public AdoInterface(Engine anEngine)
		{
			fEngine = anEngine;
		}

		public long CreateConnection(DbConnectionStringBuilder aConnectParams, out long cid)
		{
			cid = fEngine.CreateConnection(aConnectParams.ConnectionString);
			return 0;
		}

		public long OpenConnection(long aConnectionID) { fEngine.OpenConnection(aConnectionID); return 0; }
		public long CloseConnection(long aConnectionID) { fEngine.CloseConnection(aConnectionID); return 0; }
		public long FreeConnection(long aConnectionID) { fEngine.FreeConnection(aConnectionID); return 0; }
		public long StartTransaction(long aConnectionID) { fEngine.StartTransaction(aConnectionID); return 0; }
		public long Rollback(long aConnectionID) { fEngine.Rollback(aConnectionID); return 0; }
		public long Commit(long aConnectionID) { fEngine.Commit(aConnectionID); return 0; }

		public long CreateStatement(long aConnectionID, out long sid)
		{
			sid = fEngine.CreateStatement(aConnectionID);
			return 0;
		}

		public long FreeStatement(long aStatementID)
		{
			Release(aStatementID);
			fEngine.FreeStatement(aStatementID);
			return 0;
		}

		public long SetParam(long aStatementID, byte[] ParameterName, byte ParameterType, int aLength, byte[] aData, bool IsNull)
		{
			fEngine.SetParam(aStatementID, Encoding.Default.GetString(ParameterName), ParameterType, aData, IsNull);
			return 0;
		}

		public long GetLastError(long aConnectionID, out string error)
		{
			error = fEngine.LastError(aConnectionID);
			return 0;
		}

		public long ExecuteStatementBatch(long aStatementID, string aCMD, bool IncludeBlobs, ref int BufSize, out IntPtr adata, out IntPtr aclass)
		{
			return HandOut(aStatementID, fEngine.Execute(aStatementID, aCMD, BufSize), out BufSize, out adata, out aclass);
		}

		public long GetRecordsBatch(long aStatementID, bool IncludeBlobs, ref int BufSize, out IntPtr adata, out IntPtr aclass)
		{
			return HandOut(aStatementID, fEngine.NextRecords(aStatementID, BufSize), out BufSize, out adata, out aclass);
		}

		private long HandOut(long aStatementID, byte[] aBlock, out int BufSize, out IntPtr adata, out IntPtr aclass)
		{
			Release(aStatementID);
			adata = Marshal.AllocHGlobal(aBlock.Length);
			Marshal.Copy(aBlock, 0, adata, aBlock.Length);
			lock (fHandedOut)
				fHandedOut[aStatementID] = adata;
			BufSize = aBlock.Length;
			aclass = IntPtr.Zero;
			return 0;
		}

		private void Release(long aStatementID)
		{
			IntPtr p;
			lock (fHandedOut)
				if (fHandedOut.TryGetValue(aStatementID, out p))
				{
					Marshal.FreeHGlobal(p);
					fHandedOut.Remove(aStatementID);
				}
		}

		long INxADOInterfaceDB.CreateConnection(string aConnectString)
		{
			return fEngine.CreateConnection(aConnectString);
		}

		long INxADOInterfaceDB.CreateStatement(long aConnectionID)
		{
			return fEngine.CreateStatement(aConnectionID);
		}

		long INxADOInterfaceDB.GetLastError(long aConnectionID, byte[] Buffer, ref int BufSize)
		{
			return Fill(Encoding.Default.GetBytes(fEngine.LastError(aConnectionID)), Buffer, ref BufSize);
		}

		long INxADOInterfaceDB.ExecuteStatementBatch(long aStatementID, string aCMD, bool IncludeBlobs, ref int BufSize, byte[] Buffer)
		{
			return Fill(fEngine.Execute(aStatementID, aCMD, BufSize), Buffer, ref BufSize);
		}

		long INxADOInterfaceDB.GetRecordsBatch(long aStatementID, bool IncludeBlobs, ref int BufSize, byte[] Buffer)
		{
			return Fill(fEngine.NextRecords(aStatementID, BufSize), Buffer, ref BufSize);
		}

		/// <summary>
		/// Copies what fits of the data into the caller's buffer; BufSize gives the whole length.
		/// </summary>
		private static long Fill(byte[] aData, byte[] aBuffer, ref int BufSize)
		{
			Array.Copy(aData, aBuffer, Math.Min(aData.Length, aBuffer.Length));
			BufSize = aData.Length;
			return 0;
		}
	}
}

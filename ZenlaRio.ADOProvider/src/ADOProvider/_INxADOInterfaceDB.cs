/*
 * Declares two COM interfaces reached through IUnknown: a server engine whose GetADOInterface
 * yields the database interface, and that database interface itself. In the database interface,
 * connections and statements are named by long ids, and each call returns a long result code.
 */
namespace ZenlaRio.ADOProvider
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID and the method order form the COM contract: each method is called by its slot, so
    /// inserting, removing or reordering members here would call the wrong native function.
    /// </summary>
    [Guid("090A8646-79F1-4B8B-8F93-6114F3EFEAD8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface _INxADOInterfaceDB
    {
        long OpenConnection([In] long aConnectionID);
        long CloseConnection([In] long aConnectionID);
        /// <summary>
        /// CreateConnection and CreateStatement hand back a new id through cid, and the other
        /// members take such an id as their first argument.
        /// </summary>
        long CreateStatement([In] long aConnectionID, out long cid);
        long FreeStatement([In] long aStatementID);
        long FreeConnection([In] long aConnectionID);
        long StartTransaction([In] long aConnectionID);
        long Rollback([In] long aConnectionID);
        long Commit([In] long aConnectionID);
        long CreateConnection([In] NxDbConnectionStringBuilder aConnectParams, out long cid);

        /// <summary>
        /// BufSize goes in and comes back by ref, and the results arrive as two raw pointers, adata
        /// and aclass, which the caller must read through interop.
        /// </summary>
        long ExecuteStatementBatch([In] long aStatementID, [In] string aCMD, bool IncludeBlobs, ref int BufSize, out IntPtr adata, out IntPtr aclass);

        long SetParam([In] long aStatementID, [In] byte[] ParameterName, [In] byte ParameterType, [In] int aLength, [In] byte[] aData, [In] bool IsNull);
        long GetLastError([In] long aConnectionID, [Out] out string error);
        long GetRecordsBatch([In] long aStatementID, bool IncludeBlobs, ref int BufSize, out IntPtr adata, out IntPtr aclass);
    }

    /// <summary>
    /// The provider's own view of the server engine: the GUID and slot order of the server link's
    /// InxServerEngine, with GetADOInterface handing out _INxADOInterfaceDB.
    /// </summary>
    [Guid("090A8646-79F1-4B8B-8F93-6114F3EEEAD8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface _InxServerEngine
    {
        int GetSession(string aUserName, string aPassWord, int aTimeOut, out object session);
        /// <summary>
        /// Because the out parameter is typed as the interface, the runtime queries the returned
        /// COM object for that interface's GUID.
        /// </summary>
        int GetADOInterface(out _INxADOInterfaceDB session);
    }
}

/*
 * Adapts the NxDbBaseAccess operations onto the native AdoServerConnectorV3.dll. Most overrides
 * pass their ids to a matching P/Invoke entry and return the connector's integer code. The
 * constructor loads the library itself and binds CreateConnection through a function pointer, and
 * the finalizer unloads it, so the module handle in pDll lives as long as the object. A typical
 * flow creates and opens a connection, creates a statement, sets parameters, executes, fetches
 * further record batches, then frees the statement and the connection. Batch results arrive as
 * connector-owned memory that is copied into managed arrays and then handed back to the connector
 * to free.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace ZenlaRio.ADOProvider
{
    /// <summary>
    /// Statement and connection ids are plain Int64 values owned by the connector; this class keeps
    /// no per-connection state of its own.
    /// </summary>
    public class NxDLLDB64 : NxDbBaseAccess
    {
        /// <summary>
        /// Module handle from LoadLibrary; only the finalizer releases it.
        /// </summary>
        private IntPtr pDll;

        /// <summary>
        /// Returns a 64-bit code, unlike the Int32 of the other entries, and OpenConnection passes
        /// it back unchanged.
        /// </summary>
        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "OpenConnection", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int64 _OpenConnection(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "CloseConnection", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _CloseConnection(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "FreeConnection", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _FreeConnection(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "StartTransaction", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _StartTransaction(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "Rollback", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _Rollback(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "Commit", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _Commit(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID);

        /// <summary>
        /// On success the new statement id arrives through the out parameter, while the return
        /// value carries the status code.
        /// </summary>
        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "CreateStatement", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _CreateStatement(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID,
            [MarshalAs(UnmanagedType.I8)] out Int64 StatementID);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "FreeStatement", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _FreeStatement(
        [MarshalAs(UnmanagedType.I8)]Int64 _aStatementID);

        /// <summary>
        /// The parameter name crosses as a BSTR, while the value is aLength raw bytes, with IsNull
        /// marking a null value.
        /// </summary>
        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "SetParam", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _SetParam(
        [MarshalAs(UnmanagedType.I8)]Int64 _aStatementID,
            [MarshalAs(UnmanagedType.BStr)]string ParameterName,
            byte ParameterType,
            Int32 aLength,
            byte[] aData,
            Boolean IsNull);

        /// <summary>
        /// BufSize goes in by ref and comes back as the byte count at adata. adata and aclass are
        /// connector-owned blocks that must be released with FreeMemory after use.
        /// </summary>
        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "ExecuteStatementBatch", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _ExecuteStatementBatch(
        [MarshalAs(UnmanagedType.I8)]Int64 _aStatementID,
            [MarshalAs(UnmanagedType.BStr)]string aCMD,
            Int32 IncludeBlobs,
            ref Int32 BufSize,
            out IntPtr adata,
            out IntPtr aclass);

        /// <summary>
        /// Takes both pointers from a batch call as Int64, so callers cast their IntPtr values.
        /// </summary>
        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "FreeMemory", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _FreeMemory(Int64 adata, Int64 aclass);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "ExecuteSimple", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _ExecuteSimple(
        [MarshalAs(UnmanagedType.I8)]Int64 _aStatementID,
            [MarshalAs(UnmanagedType.BStr)]string aCMD);

        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "GetLastError", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _GetLastError(
        [MarshalAs(UnmanagedType.I8)]Int64 _aConnectionID,
            Byte[] Buffer, ref Int32 BufSize);

        /// <summary>
        /// Same buffer contract as ExecuteStatementBatch, but blob inclusion is passed as a Boolean
        /// rather than an Int32.
        /// </summary>
        [DllImport("AdoServerConnectorV3.dll", EntryPoint = "GetRecordsBatch", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 _GetRecordsBatch(
        [MarshalAs(UnmanagedType.I8)]Int64 _aStatementID,
            Boolean IncludeBlobs,
            ref Int32 BufSize,
            out IntPtr adata,
            out IntPtr aclass);

        /// <summary>
        /// Filled by the constructor; CreateConnection calls through it.
        /// </summary>
        private __CreateConnection _CreateConnection = null;

        /// <summary>
        /// Signature that CreateConnection is bound to at runtime. The connect string is marshalled
        /// as a BSTR and the new id comes back through the out parameter.
        /// </summary>
        private delegate Int32 __CreateConnection(
        [MarshalAs(UnmanagedType.BStr)]string aConnectString,
            [MarshalAs(UnmanagedType.I8)] out long ConnectionID);

        public NxDLLDB64()
        {
            // Loading explicitly lets the constructor fail at once and yields the handle that
            // GetProcAddress needs below.
            pDll = NativeMethods.LoadLibrary("AdoServerConnectorV3.dll");

            if (pDll == IntPtr.Zero)
            {
                // The failure message lists the working directory and every environment variable,
                // to help find why the library could not be located.
                System.Collections.IDictionary environmentVariables = Environment.GetEnvironmentVariables();
                string s = string.Format("CurrentDir = {0}\n", System.IO.Directory.GetCurrentDirectory());
                
                foreach (System.Collections.DictionaryEntry de in environmentVariables)
                {
                    // Each pass keeps the earlier text first and adds one key = value line after
                    // it, so entries appear in dictionary enumeration order.
                    s = string.Format("{2}\n{0} = {1}", de.Key, de.Value, s);
                }
                throw new Exception("AdoServerConnectorV3.dll not found\n\n" + string.Format("{0}", s));
            }

            IntPtr pCreateConnection = NativeMethods.GetProcAddress(pDll, "CreateConnection");
            // Turns the exported address into a callable delegate of type __CreateConnection.
            _CreateConnection = (__CreateConnection)Marshal.GetDelegateForFunctionPointer(pCreateConnection, typeof(__CreateConnection)); 
        }

        ~NxDLLDB64()
        {
            // Runs when the object is collected, after no further calls can be made through this
            // instance.
            NativeMethods.FreeLibrary(pDll);
        }

        /// <summary>
        /// The unsupported operations throw rather than return an error code, so callers get an
        /// exception, not a negative result.
        /// </summary>
        public override Int64 GetCatalog(string DBEngine, string aType, out string Engines)
        {
            throw new Exception("NxDbBaseAccess: 'GetCatalog' call not supported in this mode (Method: GetCatalog)");
        }

        public override Int64 GetCatalog(long aConnectionID, string aType, out string Catalogue)
        {
            throw new Exception("NxDbBaseAccess: 'GetCatalog' call not supported in this mode (Method: GetCatalog)");
        }

        public override Int64 GetDBEngines(out string Engines)
        {
            throw new Exception("NxDbBaseAccess: 'GetDBEngines' call not supported in this mode (Method: GetDBEngines)");
        }

        public override Int64 GetRecords(long aStatementID, ref int RecordCount, ref int BufSize, byte[] Buffer)
        {
            throw new Exception("NxDbBaseAccess: 'GetDBEngines' call not supported in this mode (Method: GetRecords)");
        }

        public override Int64 CreateConnection(NxDbConnectionStringBuilder aConnectParams)
        {
            try
            {
                long connId = 0;

                // The builder's CommaText is the connect string handed to the connector.
                int result = _CreateConnection(aConnectParams.CommaText(), out connId);

                // A negative status is folded into the sign of the id: with connId 7 and result
                // -2, the method returns -7.
                if (result < 0) connId = -connId;

                return connId;
            }
            catch (Exception)
            {
                // Any exception, including one raised while marshalling, becomes -1 instead of
                // propagating.
                return -1;
            }
        }

        public override Int64 OpenConnection(Int64 aConnectionID)
        {
            try
            {
                Int64 Result = 0;

                Result = _OpenConnection(aConnectionID);

                return Result;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public override Int64 CloseConnection(Int64 aConnectionID)
        {
            try
            {
                Int64 Result = _CloseConnection(aConnectionID);

                return Result;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public override Int64 FreeConnection(Int64 aConnectionID)
        {
            // There is no catch here, so an exception from the native call reaches the caller,
            // unlike in Create, Open and Close.
            return _FreeConnection(aConnectionID);
        }

        public override Int64 SetParam(Int64 aStatementID, Byte[] ParameterName, Byte ParameterType, Int32 aLength, Byte[] aData, bool IsNull)
        {
            // The name bytes are decoded as UTF-8 to build the BSTR the connector takes; the value
            // bytes pass through as given.
            return _SetParam(aStatementID, Encoding.UTF8.GetString(ParameterName), ParameterType, aLength, aData, IsNull);
        }

        public override Int64 GetLastError(Int64 aConnectionID, out String aValue)
        {
            try
            {
                // The buffer holds 524288 bytes (512 KiB). BufSize is passed by ref and comes back
                // as the length of the message, which is all that is decoded.
                Int32 BufSize = 524288;
                byte[] NExLastException = new byte[BufSize];

                Int64 Result = _GetLastError(aConnectionID, NExLastException, ref BufSize);
                aValue = Encoding.UTF8.GetString(NExLastException, 0, BufSize);

                return Result;
            }
            catch (Exception)
            {
                // A fixed text stands in for the message when the native call throws, paired with
                // the result -1.
                aValue = "error*******:GetLastError";

                return -1;
            }
        }

        public override Int64 CreateStatement(Int64 aConnectionID)
        {
            Int64 _StatementID = 0;

            // A negative connector code is returned in place of the statement id.
            Int64 Result = _CreateStatement(aConnectionID, out _StatementID);
            if (Result < 0)
                return Result;

            return _StatementID;
        }

        public override Int64 FreeStatement(Int64 aStatementID)
        {
            return _FreeStatement(aStatementID);
        }

        public override Int64 StartTransaction(Int64 aConnectionID)
        {
            return _StartTransaction(aConnectionID);
        }

        public override Int64 Rollback(Int64 aConnectionID)
        {
            return _Rollback(aConnectionID);
        }

        public override Int64 Commit(Int64 aConnectionID)
        {
            return _Commit(aConnectionID);
        }

        public override Int64 ExecuteStatementEx(string aConnectionString, Int64 aStatementID, String aCMD, bool IncludeBlobs, ref Int32 BufSize,
            out Byte[] Buffer, NxParameterCollection parameters)
        {
            // true becomes 1 and false becomes 0, matching the Int32 that the export takes.
            Int32 _IncludeBlobs = Convert.ToInt32(IncludeBlobs);

            IntPtr pValue, pClass;
            Int32 Result = -1;
            Result = _ExecuteStatementBatch(aStatementID, aCMD, _IncludeBlobs, ref BufSize, out pValue, out pClass);
            // A failed call hands back no memory: nothing to copy or free, and nxCheck reports it.
            Buffer = null;
            if (Result == 0)
            try
            {
                // Copies exactly BufSize bytes, the size the connector reported, so Buffer.Length
                // matches the data returned.
                Buffer = new byte[BufSize];
                Marshal.Copy(pValue, Buffer, 0, BufSize);
            }
            finally
            {
                // Runs even if the allocation or the copy throws, so the connector's memory is
                // freed once for each zero result.
                _FreeMemory((Int64)pValue, (Int64)pClass);
            }
            return Result;
        }

        public override Int64 GetRecordsEx(long aStatementID, bool IncludeBlobs,
            int BufSize, out Byte[] Buffer)
        {
            IntPtr pValue, pClass;
            // BufSize is a by-value parameter here, so the caller sees the size written back by
            // the connector only as Buffer.Length.
            Int32 Result = _GetRecordsBatch(aStatementID, IncludeBlobs, ref BufSize, out pValue, out pClass);
            Buffer = null;
            if (Result == 0)
            try
            {
                Buffer = new byte[BufSize];
                Marshal.Copy(pValue, Buffer, 0, BufSize);
            }
            finally
            {
                // Same release rule as in ExecuteStatementEx: the memory is freed after a zero
                // result, even if the copy fails.
                _FreeMemory((Int64)pValue, (Int64)pClass);
            }
            return Result;
        }
    }
}

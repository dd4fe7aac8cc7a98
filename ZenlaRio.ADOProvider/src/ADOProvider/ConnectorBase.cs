/*
 * Provides two implementations of NxDbBaseAccess that pass connection, transaction, statement and
 * record-fetch calls to a database server layer and return long status codes, where negative
 * values mean failure. NxInterfaceDB uses reflection to find an engine object in a static field of
 * an already loaded assembly, asks it for an ADO interface and forwards each call to that
 * interface, turning most exceptions into -1. NxDLLDB32 calls the native AdoServerConnectorV4.dll
 * through P/Invoke. It binds CreateConnection by hand after LoadLibrary and binds the rest through
 * DllImport. In both classes, the IDs returned by CreateConnection and CreateStatement are the
 * handles that the later calls take.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Web;

using ZenlaRio.Tools;
using System.Runtime.InteropServices;


namespace ZenlaRio.ADOProvider
{
    /// <summary>
    /// Each call goes through the interface obtained in the constructor. GetCatalog, GetDBEngines
    /// and GetRecords throw because this mode does not support them.
    /// </summary>
    public class NxInterfaceDB : NxDbBaseAccess
    {
        /// <summary>
        /// ADO interface handed out by the server engine. The constructor throws rather than leave
        /// it null, so the other methods call it without checking.
        /// </summary>
        _INxADOInterfaceDB _NxInterfaceDB;

        internal void D(string line)
        {
        }

        /// <summary>
        /// False when the server link assembly is not loaded or no engine is set in its static
        /// field, so that the caller falls back to another layer.
        /// </summary>
        public static bool HaveGlobalInterface()
        {
            _INxADOInterfaceDB ii;
            // Same lookup as the constructor, but this returns false instead of throwing, so a
            // caller can check it before constructing. A field that holds another type makes the
            // cast throw InvalidCastException.
            _InxServerEngine a = (_InxServerEngine)FindGlobalStaticVar("ZenlaRio.InterOp.ServerLink", "ZenlaRio.InterOp.Base.StaticServerEngine", "ServerEngine");
            if (a == null)
                return false;
            // The result is true only when the engine writes a non-null interface into ii.
            a.GetADOInterface(out ii);

            return ii != null;
        }

        /// <summary>
        /// Scans every assembly loaded in the current AppDomain for one whose simple name matches
        /// assemblyname, ignoring case, and reads the named static field of classname from it.
        /// Returns null when no assembly matches or the type is absent. If several assemblies
        /// match, the last one that has the type wins. A missing field makes InvokeMember throw
        /// MissingFieldException.
        /// </summary>
        internal static object FindGlobalStaticVar(string assemblyname, string classname, string staticmembername)
        {
            object result = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name.ToLower() == assemblyname.ToLower())
                {
                    Type t = a.GetType(classname);
                    if (t != null)
                    {
                        // For a static field the target is ignored, so passing t works; GetField
                        // takes no arguments, hence the empty array.
                        result = t.InvokeMember(staticmembername, BindingFlags.GetField, null, t, new object[] { });
                    }
                }
            }
            return result;
        }

        public NxInterfaceDB()
        {
            D("trying to set interface");
            // Throws when the engine field is missing or null, and again when the engine gives no
            // ADO interface, so a constructed instance always holds a non-null interface.
            object a = FindGlobalStaticVar("ZenlaRio.InterOp.ServerLink", "ZenlaRio.InterOp.Base.StaticServerEngine", "ServerEngine");
            if (a == null)
            {
                throw new Exception("couldn't find se interface");
            }
            ((_InxServerEngine)a).GetADOInterface(out _NxInterfaceDB);
            if (_NxInterfaceDB == null)
            {
                throw new Exception("couldn't find ado interface");
            }
            D("Interface set");
        }

        public override long GetCatalog(string DBEngine, string aType, out string Engines)
        {
            throw new Exception("NxDbBaseAccess: 'GetCatalog' call not supported in this mode (Method: GetCatalog)");
        }

        public override long GetCatalog(long aConnectionID, string aType, out string Catalogue)
        {
            throw new Exception("NxDbBaseAccess: 'GetCatalog' call not supported in this mode (Method: GetCatalog)");
        }

        public override long GetDBEngines(out string Engines)
        {
            throw new Exception("NxDbBaseAccess: 'GetDBEngines' call not supported in this mode (Method: GetDBEngines)");
        }

        public override long CreateConnection(NxDbConnectionStringBuilder aConnectParams)
        {
            // Returns the connection ID that the interface writes into acid. Any exception,
            // including one from the engine, becomes -1.
            long acid = 0;
            try
            {
                D("CreateConnection: " + aConnectParams.CommaText());
                // The constructor keeps the interface non-null. If it were null, the ToString call
                // below would throw and the catch would return -1.
                if (_NxInterfaceDB == null)
                {
                    D("Interface is NULL!");
                }
                D("Interface: " + _NxInterfaceDB.ToString());
                _NxInterfaceDB.CreateConnection(aConnectParams, out acid);
                D("Result - cid = " + acid.ToString());
                return acid;
            }
            catch
            {
                D("Error!");
                return -1;
            }
        }

        public override long OpenConnection(long aConnectionID)
        {
            try
            {
                D("OpenConnection: ID=" + aConnectionID.ToString());
                _NxInterfaceDB.OpenConnection(aConnectionID);
                // On success the incoming ID is echoed back instead of a code from the interface,
                // so callers see either their own ID or -1.
                return aConnectionID;
            } catch (Exception ie) {
                D("Error! " + ie.Message);
                return -1;
            }
        }

        public override long CloseConnection(long aConnectionID)
        {
            D("CloseConnection: ID=" + aConnectionID.ToString());
            // There is no try block here, so exceptions from the interface reach the caller. The
            // interface's own return code is passed through.
            return _NxInterfaceDB.CloseConnection(aConnectionID);
        }

        public override long SetParam(long aStatementID, Byte[] ParameterName, Byte ParameterType, int aLength, Byte[] aData, Boolean IsNull)
        {
            try
            {
                D("SetParam");

                return _NxInterfaceDB.SetParam(aStatementID, ParameterName, ParameterType, aLength, aData, IsNull);
            }
            catch
            {
                D("Error!");
                return -1;
            }
        }

        public override long GetLastError(long aConnectionID, out string aValue)
        {
            try
            {
                D("GetLastError: " + aConnectionID.ToString());
                aValue = "Unable to get last error message.";
                // Returns 0 whenever the interface call completes, whatever message it writes. It
                // returns -1 only on an exception, and the catch fills aValue with the fixed text.
                _NxInterfaceDB.GetLastError(aConnectionID, out aValue);
                D("Error = " + aValue);
                return 0;
            }
            catch
            {
                aValue = "Unable to get last error message.";
                D("Error!");
                return -1;
            }
        }

        public override long CreateStatement(long aConnectionID)
        {
            try
            {
                long asid = 0;
                D("CreateStatement: " + aConnectionID.ToString());
                // Returns the statement ID that the interface writes into asid, or -1 on any
                // exception. SetParam, ExecuteStatementEx, GetRecordsEx and FreeStatement take
                // this ID.
                _NxInterfaceDB.CreateStatement(aConnectionID, out asid);
                D("SID: " + asid.ToString());
                return asid;
            }
            catch
            {
                D("Error!");
                return -1;
            }
        }

        /// <summary>
        /// FreeStatement, FreeConnection, StartTransaction, Rollback and Commit each pass the
        /// interface's return code through and map any exception to -1.
        /// </summary>
        public override long FreeStatement(long aStatementID)
        {
            try
            {
                D("FreeStatement: " + aStatementID.ToString());
                return _NxInterfaceDB.FreeStatement(aStatementID);
            }
            catch
            {
                D("Error!");
                return -1;
            }
        }

        public override long FreeConnection(long aConnectionID)
        {
            try
            {
                D("FreeConnection: " + aConnectionID.ToString());
                return _NxInterfaceDB.FreeConnection(aConnectionID);
            }
            catch
            {
                D("Error!");
                return -1;
            }
        }

        public override long StartTransaction(long aConnectionID)
        {
            try
            {
                D("StartTransaction: " + aConnectionID.ToString());
                return _NxInterfaceDB.StartTransaction(aConnectionID);
            }
            catch
            {
                D("Error!");
                return -1;
            }
        }

        public override long Rollback(long aConnectionID)
        {
            try
            {
                D("Rollback: " + aConnectionID.ToString());
                return _NxInterfaceDB.Rollback(aConnectionID);
            }
            catch
            {
                D("Error!");
                return -1;
            }
        }

        public override long Commit(long aConnectionID)
        {
            try
            {
                D("Commit: " + aConnectionID.ToString());
                return _NxInterfaceDB.Commit(aConnectionID);
            }
            catch
            {
                D("Error!");

                return -1;
            }
        }

        public override long ExecuteStatementEx(string aConnectionString, long aStatementID, string aCMD, bool IncludeBlobs, ref int BufSize, out Byte[] Buffer, NxParameterCollection parameters)
        {
            D("ExecuteStatementEx: " + aStatementID.ToString());
            IntPtr pdata, pclass;
            // If ExecuteStatementBatch throws, _ExecuteStatementEx returns -1 with zero pointers,
            // and the ret < 0 check below stops the copy.
            long ret = _ExecuteStatementEx(aStatementID, aCMD, IncludeBlobs, ref BufSize, out pdata, out pclass);

            // A failed call hands back no memory, so there is nothing to copy; nxCheck reports it.
            Buffer = null;
            if (ret < 0)
                return ret;
            // BufSize comes back from the interface and sets how many bytes are copied from pdata.
            // For example, a returned 4096 gives a 4096-byte Buffer.
            Buffer = new byte[BufSize];
            D("Buffer size: " + Buffer.Length.ToString());
            System.Runtime.InteropServices.Marshal.Copy(pdata, Buffer, 0, BufSize);
            return ret;
        }
        /// <summary>
        /// Wraps ExecuteStatementBatch so that any exception becomes -1 with both out pointers set
        /// to IntPtr.Zero, since out parameters must be assigned before returning.
        /// </summary>
        protected long _ExecuteStatementEx(long aStatementID, string aCMD, bool IncludeBlobs, ref int BufSize, out IntPtr adata, out IntPtr aclass)
        {
            try
            {
                return _NxInterfaceDB.ExecuteStatementBatch(aStatementID, aCMD, IncludeBlobs, ref BufSize, out adata, out aclass);
            }
            catch
            {
                D("Error!");
                adata = IntPtr.Zero;
                aclass = IntPtr.Zero;
                return -1;
            }
        }

        public override long GetRecords(long aStatementID, ref int RecordCount, ref int BufSize, Byte[] Buffer)
        {
            throw new Exception("NxDbBaseAccess: 'GetRecords' call not supported in this mode (Method: GetCatalog)");
        }

        public override long GetRecordsEx(long aStatementID, bool IncludeBlobs, int BufSize, out Byte[] Buffer)
        {
            try
            {
                D("GetRecordsEx: " + aStatementID.ToString());
                IntPtr pdata, pclass;
                // Success is judged only by the absence of an exception. BufSize as written back
                // here sizes the copy, and the statement ID is returned. BufSize is a value
                // parameter, so the caller sees the size only through Buffer.Length.
                _NxInterfaceDB.GetRecordsBatch(aStatementID, IncludeBlobs, ref BufSize, out pdata, out pclass);
                Buffer = new byte[BufSize];
                System.Runtime.InteropServices.Marshal.Copy(pdata, Buffer, 0, BufSize);

                D("BufSize = " + BufSize.ToString());
                return aStatementID;
            }
            catch
            {
                D("Error!");
                Buffer = null;
                return -1;
            }
        }
    }

    /// <summary>
    /// Each call goes straight to an export of AdoServerConnectorV4.dll. For the two batch calls,
    /// only a native result of 0 leads to a copy into a managed buffer.
    /// </summary>
    public class NxDLLDB32 : NxDbBaseAccess
    {
        /// <summary>
        /// Module handle from LoadLibrary, released by the finalizer.
        /// </summary>
        IntPtr pDll;
        /// <summary>
        /// Delegate bound to the DLL's CreateConnection export in the constructor instead of
        /// through DllImport.
        /// </summary>
        __CreateConnection _CreateConnection;

        #region Low Level DLL Bindings
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "OpenConnection", CallingConvention = CallingConvention.StdCall)]
        internal static extern long _OpenConnection([MarshalAs(UnmanagedType.I8)] long _aConnectionID);

        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "CloseConnection", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _CloseConnection([MarshalAs(UnmanagedType.I8)] long _aConnectionID);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "FreeConnection", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _FreeConnection([MarshalAs(UnmanagedType.I8)] long _aConnectionID);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "StartTransaction", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _StartTransaction([MarshalAs(UnmanagedType.I8)] long _aConnectionID);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "Rollback", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _Rollback([MarshalAs(UnmanagedType.I8)] long _aConnectionID);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "Commit", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _Commit([MarshalAs(UnmanagedType.I8)] long _aConnectionID);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "CreateStatement", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _CreateStatement([MarshalAs(UnmanagedType.I8)] long _aConnectionID, [MarshalAs(UnmanagedType.I8)] out long StatementID);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "FreeStatement", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _FreeStatement([MarshalAs(UnmanagedType.I8)] long _aStatementID);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "SetParam", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _SetParam([MarshalAs(UnmanagedType.I8)] long _aStatementID, [MarshalAs(UnmanagedType.BStr)] string ParameterName, Byte ParameterType, int aLength, Byte[] aData, Boolean IsNull);
        /// <summary>
        /// ExecuteStatementBatch and GetRecordsBatch return native pointers. The methods below hand
        /// both pointers to FreeMemory after copying, cast to Int64 to match its signature.
        /// </summary>
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "ExecuteStatementBatch", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _ExecuteStatementBatch([MarshalAs(UnmanagedType.I8)] long _aStatementID, [MarshalAs(UnmanagedType.BStr)] string aCMD, Int32 IncludeBlobs, ref int BufSize, out IntPtr adata, out IntPtr aclass);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "FreeMemory", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _FreeMemory(Int64 adata, Int64 aclass);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "ExecuteSimple", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _ExecuteSimple([MarshalAs(UnmanagedType.I8)] long _aStatementID, [MarshalAs(UnmanagedType.BStr)] string aCMD);
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "GetLastError", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _GetLastError([MarshalAs(UnmanagedType.I8)] long _aConnectionID, Byte[] Buffer, ref int BufSize);
        /// <summary>
        /// The bool parameter has no MarshalAs attribute, so it is marshalled as a 4-byte Win32
        /// BOOL, whereas ExecuteStatementBatch takes an explicit Int32.
        /// </summary>
        [DllImport("AdoServerConnectorV4.dll", EntryPoint = "GetRecordsBatch", CallingConvention = CallingConvention.StdCall)]
        internal static extern int _GetRecordsBatch([MarshalAs(UnmanagedType.I8)] long _aStatementID, bool IncludeBlobs, ref int BufSize, out IntPtr adata, out IntPtr aclass);
        #endregion

        public NxDLLDB32()
        {
            pDll = NativeMethods.LoadLibrary("AdoServerConnectorV4.dll");
            // When loading fails, the exception message lists the current directory followed by
            // every environment variable as name = value lines.
            if (pDll == IntPtr.Zero)
            {
                IDictionary environmentVariables = Environment.GetEnvironmentVariables();

                string evs = string.Format("CurrentDir = {0}\n", Environment.CurrentDirectory);
                foreach (DictionaryEntry de in environmentVariables)
                {
                    evs = string.Format("{2}\n{0} = {1}", de.Key, de.Value, evs);
                }
                throw new Exception("AdoServerConnectorV4.dll not found\n\n" + string.Format("{0}", evs));
            }
            // GetProcAddress returns IntPtr.Zero for a missing export.
            // GetDelegateForFunctionPointer then throws ArgumentNullException, so construction
            // fails.
            IntPtr proc_ptr = NativeMethods.GetProcAddress(pDll, "CreateConnection");
            _CreateConnection = (__CreateConnection)Marshal.GetDelegateForFunctionPointer(proc_ptr, typeof(__CreateConnection));
        }

        ~NxDLLDB32()
        {
            // Releases the module handle taken by LoadLibrary when the object is collected.
            NativeMethods.FreeLibrary(pDll);
        }

        /// <summary>
        /// The connection string is marshalled as a BSTR, the ID comes back through the 64-bit out
        /// parameter, and the int result is the status.
        /// </summary>
        private delegate int __CreateConnection([MarshalAs(UnmanagedType.BStr)] string aConnectString, [MarshalAs(UnmanagedType.I8)] out long ConnectionID);

        public override long GetCatalog(string DBEngine, string aType, out string Engines)
        {
            throw new Exception("NxDbBaseAccess: 'GetCatalog' call not supported in this mode (Method: GetCatalog)");
        }

        public override long GetCatalog(long aConnectionID, string aType, out string Catalogue)
        {
            throw new Exception("NxDbBaseAccess: 'GetCatalog' call not supported in this mode (Method: GetCatalog)");
        }

        public override long GetDBEngines(out string Engines)
        {
            throw new Exception("NxDbBaseAccess: 'GetDBEngines' call not supported in this mode (Method: GetDBEngines)");
        }

        public override long GetRecords(long aStatementID, ref int RecordCount, ref int BufSize, byte[] Buffer)
        {
            throw new Exception("NxDbBaseAccess: 'GetDBEngines' call not supported in this mode (Method: GetRecords)");
        }

        public override long CreateConnection(NxDbConnectionStringBuilder aConnectParams)
        {
            try
            {
                long acid = 0;

                // A negative status negates the ID so that the caller sees failure. For example,
                // status -1 with acid 7 returns -7, while a non-negative status returns 7
                // unchanged; an acid of 0 stays 0. Exceptions such as a marshalling failure give
                // -1.
                if (_CreateConnection(aConnectParams.CommaText(), out acid) < 0)
                    acid = -acid;

                return acid;
            }
            catch (System.Exception)
            {
                // signal -1 as ConnectionID on error
                return -1;
            }
        }

        public override long OpenConnection(long aConnectionID)
        {
            try
            {
                // Returns the native 64-bit result directly; exceptions become -1.
                return _OpenConnection(aConnectionID);
            }
            catch (System.Exception)
            {
                // signal -1 as ConnectionID on error
                return -1;
            }
        }

        public override long CloseConnection(long aConnectionID)
        {
            try
            {

                return _CloseConnection(aConnectionID);
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// FreeConnection, SetParam, CreateStatement, FreeStatement and the transaction calls have
        /// no try block. A DllNotFoundException or EntryPointNotFoundException from the binding
        /// reaches the caller.
        /// </summary>
        public override long FreeConnection(long aConnectionID)
        {
            return _FreeConnection(aConnectionID);
        }

        public override long SetParam(long aStatementID, Byte[] ParameterName, Byte ParameterType, int aLength, Byte[] aData, Boolean IsNull)
        {
            // The name bytes are decoded as UTF-8 and marshalled as a BSTR. A null ParameterName
            // makes GetString throw ArgumentNullException.
            return _SetParam(aStatementID, System.Text.Encoding.UTF8.GetString(ParameterName), ParameterType, aLength, aData, IsNull);
        }

        public override long GetLastError(long aConnectionID, out string aValue)
        {
            try
            {
                // 512 KiB buffer; BufSize comes back as the length of the message.
                int BufSize = 512 * 1024;
                Byte[] buffer = new Byte[BufSize];
                // The native side reports the message length through BufSize. If that length
                // exceeds the buffer, GetString throws and the catch returns -1 with the exception
                // text in aValue.
                int Result = _GetLastError(aConnectionID, buffer, ref BufSize);
                aValue = System.Text.Encoding.UTF8.GetString(buffer, 0, BufSize);
                return Result;
            }
            catch (System.Exception e)
            {
                aValue = "error*******:GetLastError, " + e.Message;
                return -1;
            }
        }

        public override long CreateStatement(long aConnectionID)
        {
            long asid = 0;
            // A negative status is returned as is; otherwise the statement ID is returned. Status
            // -2 returns -2, and status 0 with asid 12 returns 12.
            int Result = _CreateStatement(aConnectionID, out asid);
            if (Result < 0)
                return Result;
            return asid;
        }

        public override long FreeStatement(long aStatementID)
        {
            return _FreeStatement(aStatementID);
        }

        public override long StartTransaction(long aConnectionID)
        {
            return _StartTransaction(aConnectionID);
        }

        public override long Rollback(long aConnectionID)
        {
            return _Rollback(aConnectionID);
        }

        public override long Commit(long aConnectionID)
        {
            return _Commit(aConnectionID);
        }

        public override long ExecuteStatementEx(string aConnectionString, long aStatementID, string aCMD, bool IncludeBlobs, ref int BufSize, out Byte[] Buffer, NxParameterCollection parameters)
        {
            // true becomes 1 and false becomes 0 for the Int32 parameter.
            Int32 lIncBlobs = Convert.ToInt32(IncludeBlobs);
            IntPtr adata;
            IntPtr aclass;
            Int32 aresult = -1;
            Buffer = null;

            aresult = _ExecuteStatementBatch(aStatementID, aCMD, lIncBlobs, ref BufSize, out adata, out aclass);

            // Only a zero result copies and frees native memory, and the finally block still calls
            // FreeMemory if allocating or copying throws. Any other result leaves Buffer null and
            // is returned as is.
            if (aresult == 0)
            {
                try
                {
                Buffer = new byte[BufSize];
                Marshal.Copy(adata, Buffer, 0, BufSize);
                }
                finally
                {
                    _FreeMemory((Int64)adata, (Int64)aclass);
                }
            }

            return aresult;
        }

        public override long GetRecordsEx(long aStatementID, bool IncludeBlobs, int BufSize, out Byte[] Buffer)
        {
            Buffer = null;
            IntPtr adata;
            IntPtr aclass;
            // Same pattern as ExecuteStatementEx, but BufSize is a value parameter, so the size
            // written back by the native call is used only for the copy.
            Int32 r = _GetRecordsBatch(aStatementID, IncludeBlobs, ref BufSize, out adata, out aclass);
            if (r == 0)
            {
                try
                {
                    Buffer = new byte[BufSize];
                    Marshal.Copy(adata, Buffer, 0, BufSize);
                }
                finally
                {
                    _FreeMemory((Int64)adata, (Int64)aclass);
                }
            }
            return r;
        }
    }
}

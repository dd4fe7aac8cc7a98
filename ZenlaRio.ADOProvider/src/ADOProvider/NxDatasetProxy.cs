using System;
using System.Text;
using System.Data;
namespace ZenlaRio.ADOProvider
{
    /// <summary>
    /// Proxy to accept API Calls and route them to the database access layer required
    /// </summary>
    /// <seealso cref="http://msdn.microsoft.com/en-us/library/b1yfkh5e%28VS.80%29.aspx"/>
    public class NxDatasetProxy : IDisposable
    {
        public NxDatasetProxy(NxBaseConnection aConnection)
        {
            m_Connection = aConnection;
            // Goes through the setter, so no connection is created here.
            nxConnectionID = -1;
        }

        ~NxDatasetProxy()
        {
            this.Dispose(false);
        }

        // freeing the statement ourselves
        public void FreeStatement(Int64 nxStatementID)
        {
            // Ids of zero or below are ignored.
            if (nxStatementID > 0)
            {
                if (this.DBAccess != null)
                    DBAccess.FreeStatement(nxStatementID);
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                // Close comes before free, and each is skipped when no connection id is held.
                this.nxCloseConnection();
                this.nxFreeConnection();
                _DBAccess = null;

                _disposed = true;
            }
        }

        /*
         * in a ReadBuffer, the terminal character is a little endian 
         * formatted -1 (4 byte signed integer, two's complement) (equal to 4294967295 (i.e. 0xFFFFFFFF)) character at end of buffer
         */
        public void ReadNextJunk(Int64 nxStatementID, Int32 fBufSize, out byte[] aBuffer, Boolean IncludeBlobs)
        {
            CheckStatement(nxStatementID);

            if (DBAccess == null)
                throw new Exception("ReadNextJunk not possible in current setup");

            aBuffer = null;
            nxCheck(this.DBAccess.GetRecordsEx(nxStatementID, IncludeBlobs, fBufSize, out aBuffer));
        }

        // start a transaction on the current connection
        public Int64 StartTransaction()
        {
            // Checks the field, so this throws instead of creating a connection.
            CheckConnection();
            try
            {
                // Any failure, including a negative code raised by nxCheck, is reported as -1
                // instead of thrown.
                return nxCheck(DBAccess.StartTransaction(nxConnectionID));
            }
            catch
            {
                // connection doesn't support transactions. We'll ignore the fact
                return -1;
            }
        }

        // commit the current transaction on the current connection
        public Int64 Commit()
        {
            CheckConnection();

            return nxCheck(DBAccess.Commit(nxConnectionID));
        }

        // rollback the current transaction on the current connection
        public Int64 Rollback()
        {
            CheckConnection();

            return nxCheck(DBAccess.Rollback(nxConnectionID));
        }
  
        // check whether a negative result code is in fact an error and throw it accordingly
        public Int64 nxCheck(Int64 aCode)
        {
            if (aCode < 0)
            {
                // -99 takes the layer's own last error and needs no connection id.
                if (aCode == -99)
                    throw new Exception(DBAccess.fLastError);
                else
                {
                    string sLastError;

                    // Tests the field rather than the property, because reading nxConnectionID at
                    // -1 would try to create a connection while an error is being reported.
                    if (fnxConnectionID == -1)
                        throw new Exception("Invalid Connection ID");
                    else
                        DBAccess.GetLastError(nxConnectionID, out sLastError);

                    throw new Exception(sLastError);
                }
            }
            else
                return aCode;
        }

        // creates a new server connection and returns a connectionid
        // any previously held connection will be freed
        public Int64 nxCreateConnection(NxDbConnectionStringBuilder aConnectionParams)
        {
            if (fnxConnectionID != -1)
                nxFreeConnection();

            // Must be set before DBAccess is first read: the setter fixes the native and interface
            // flags, and DBAccess keeps whichever layer it builds first.
            ConnectionParams = aConnectionParams;

            nxConnectionID = nxCheck(DBAccess.CreateConnection(aConnectionParams));
            // With an empty connection string the connection is created but not opened.
            if (aConnectionParams.ConnectionString != "")
                nxOpenConnection();
            return nxConnectionID;
        }

        // opens a connection. Makes no sense if you call nxCreateConnection (which would open the connection for you) but could be useful for clients that need to execute a statement on the same connection with different credentials
        public void nxOpenConnection()
        {
            nxCheck(this.DBAccess.OpenConnection(nxConnectionID));
        }
  
        // close and free connections are distinct
        public Int64 nxCloseConnection()
        {
            if (fnxConnectionID > 0)
            {
                if (this.DBAccess != null)
                {
                    // A failed close raises only while the layer still reports a connection. The id
                    // is kept, so that nxFreeConnection can free the connection afterwards.
                    Int64 i = this.DBAccess.CloseConnection(fnxConnectionID);
                    if (DBAccess.HasConnection())
                        nxCheck(i);
                }
            }
            return 0;
        }

        // Frees a connection
        public Int64 nxFreeConnection()
        {
            if (fnxConnectionID > 0)
            {
                if (this.DBAccess != null)
                    nxCheck(this.DBAccess.FreeConnection(nxConnectionID));
            }
            // Reset even when there is no access layer, so this always returns -1.
            nxConnectionID = -1;
            return fnxConnectionID;
        }

        // checks for a valid statement id, throwing an exception of the id is invalid
        internal void CheckStatement(Int64 nxStatementID)
        {
            // Only -1 is rejected. Zero and other negative ids get through.
            if (nxStatementID == -1)
                throw new Exception("No active statement");
        }

        // checks for a valid connection id, throwing an exception of the id is invalid
        internal void CheckConnection()
        {
            if (fnxConnectionID == -1)
                throw new Exception("No active connection");
        }

        // sets a single query parameter by name
        public void SetParameter(Int64 nxStatementID, String ParameterName, byte ParameterType, Int32 aLen, byte[] aValue, Boolean IsNull)
        {
            CheckStatement(nxStatementID);

            this.DBAccess.SetParam(nxStatementID, Encoding.Default.GetBytes(ParameterName), ParameterType, aLen, aValue, IsNull);
        }

        // creates a statment handle for an existing connection handle
        public void CreateStatement(out Int64 nxStatementID)
        {
            CheckConnection();

            nxStatementID = this.DBAccess.CreateStatement(nxConnectionID);
        }

        // executes a statement, retrieving a dataset if the statement returns one
        public Boolean Execute(Int64 nxStatementID, String sCmd, Int32 TimeOut, out NxDataset resultset, Boolean readBlobs, NxBaseConnection conn)
        {
            CommandBehavior nothing = CommandBehavior.Default;
            // 1024 * 1024 = 1048576 bytes for the first result buffer.
            UInt32 fBufSize = 1024 * 1024;
            NxParameterCollection nothingtodo = new NxParameterCollection((NxCommand)null);
            return Execute(nxStatementID, sCmd, TimeOut, out resultset, readBlobs, fBufSize, ref nothingtodo, conn, nothing);
        }

        /// <summary>
        /// Execute SQL Statement on Connection and return Dataset
        /// </summary>
        public Boolean Execute(Int64 nxStatementID, String sCmd, Int32 TimeOut, out NxDataset resultset, Boolean readBlobs, UInt32 BufferSize, ref NxParameterCollection parameters, NxBaseConnection conn, CommandBehavior behavior)
        {
            CheckStatement(nxStatementID);

            Byte[] buf = null;
            Int32 fBufSize = (Int32)BufferSize;

            try
            {
                // Values below 31 are taken as seconds and turned into milliseconds, e.g. 30
                // becomes 30000. Values of 31 or more pass through unchanged.
                if (TimeOut < 31)
                    TimeOut = TimeOut * 1000;

                string scmdwithTo = sCmd;
                scmdwithTo = "#T " + TimeOut.ToString() + "\n\r " + scmdwithTo;
                // The option line goes ahead of the timeout line, so a SchemaOnly command starts
                // with the option, then "#T", then the text.
                if (behavior.HasFlag(CommandBehavior.SchemaOnly))
                    scmdwithTo = "#OPT::STATEMENT::NO_PROCESSING='1'" + "\r\n" + scmdwithTo;


                // fBufSize is passed by ref and may change, and the dataset below is built with
                // the returned size.
                this.nxCheck(this.DBAccess.ExecuteStatementEx(ConnectionParams.ConnectionString, nxStatementID, scmdwithTo, readBlobs, ref fBufSize, out buf, parameters));
            }
            catch
            {
                resultset = null;
                throw;
            }

            resultset = new NxDataset(nxStatementID, sCmd, this, ref buf, fBufSize, readBlobs);

            // True when the result has columns or reports affected rows.
            if ((resultset.ColumnCount > 0) || (resultset.RecordsAffected > 0))
                return true;

            return false;
        }
        #region Private Fields
        
        private NxDbBaseAccess _DBAccess;
        private bool usenative;
        private bool useinterface;
        private Int64 fnxConnectionID = -1;
        private NxConnectionType fConnectionType = NxConnectionType.nxctTCPDirect;
        private NxDbConnectionStringBuilder fConnectionParams;
        internal NxBaseConnection m_Connection;
        #endregion

        #region Properties

        internal NxDbBaseAccess DBAccess
        {
            get
            {
                // The layer is chosen once and cached. An available interface wins when requested;
                // otherwise native picks the 64- or 32-bit library by process bitness, and TCP is
                // the fallback.
                if (_DBAccess == null)
                {
                    if (useinterface && NxInterfaceDB.HaveGlobalInterface())
                        _DBAccess = new NxInterfaceDB();

                    if (_DBAccess == null)
                    {
                        if (usenative)
                        {
                            if (Environment.Is64BitProcess)
                                _DBAccess = new NxDLLDB64();
                            else
                                _DBAccess = new NxDLLDB32();
                        }
                        else
                            _DBAccess = new NxSimpleTCPDB();
                    }
                }
                return _DBAccess;
            }
        }
        internal NxDbConnectionStringBuilder ConnectionParams
        {
            get { return fConnectionParams; }
            set
            {
                fConnectionParams = value;
                // Embedded implies native over the INTERNAL transport. The reverse mapping below
                // sets Embedded when native and internal are given directly, so both spellings end
                // up with the same keys.
                if (fConnectionParams.ContainsKey("Embedded") && (fConnectionParams["Embedded"].ToString().ToLower() == "true"))
                {
                    // Force native
                    fConnectionParams["Native"] = "true";
                    fConnectionParams["Transport"] = "INTERNAL";
                }

                if (fConnectionParams.ContainsKey("Native") && fConnectionParams.ContainsKey("Transport") && (fConnectionParams["Native"].ToString().ToLower() == "true") && (fConnectionParams["Transport"].ToString().ToLower() == "internal"))
                {
                    // This means its embedded, so in C# it means the embedded property.
                    fConnectionParams["Embedded"] = true;
                }
                usenative = fConnectionParams.ContainsKey("Native") && (fConnectionParams["Native"].ToString().ToLower() == "true");
                useinterface = fConnectionParams.ContainsKey("UseInterfaceIfAvailable") && (fConnectionParams["UseInterfaceIfAvailable"].ToString().ToLower() == "true");
            }
        }
        public NxConnectionType ConnectionType
        {
            get { return fConnectionType; }
            // Assignments are ignored.
            set { /* nothing, read only property */ }
        }

        /// <summary>
        /// Reading this property while the field is -1 creates a connection from ConnectionParams
        /// as a side effect, so code that must not connect tests fnxConnectionID directly.
        /// </summary>
        private Int64 nxConnectionID
        {
            get
            {
                if (fnxConnectionID == -1)
                    nxCreateConnection(this.ConnectionParams);

                return fnxConnectionID;
            }
            set { fnxConnectionID = value; }
        }

        public Boolean HasConnection
        {
            get { return fnxConnectionID > 0; }
        }

        private Boolean _disposed = false;


        #endregion
    }
}

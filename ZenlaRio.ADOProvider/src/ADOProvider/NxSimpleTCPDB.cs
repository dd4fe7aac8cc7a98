/*
 * Runs database operations as request/response exchanges with a remote server over TCP. Each
 * public operation calls one of the two DoAction overloads, which build a key=value text and pass
 * it to DownloadData. DownloadData opens a fresh socket through EnsureSocket, sends a
 * length-prefixed request with SendAll, reads a 4-byte length header and then the body with
 * ReadAll, and closes the socket whether or not the exchange succeeded. A negative header length
 * carries an error text, and a body that starts with four 0xFF bytes is inflated before it is
 * returned. fServer and fPort keep their defaults until CreateConnection sets them.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.IO.Compression;
using System.Net;


namespace ZenlaRio.ADOProvider
{
    using ZenlaRio.Tools;
    using System.Web;

    class NxSimpleTCPDB : NxDbBaseAccess
    {
        public NxSimpleTCPDB() : base()
        {
        }
        ~NxSimpleTCPDB()
        {
        }

        /// <summary>
        /// The socket lives for one request only: DownloadData closes it and sets this to null
        /// after each exchange, so HasConnection is true only while a request is in flight.
        /// </summary>
        private Socket fSocket = null;
        /// <summary>
        /// Default target host and port, used until CreateConnection overwrites them from the
        /// connection string.
        /// </summary>
        protected string fServer = "127.0.0.1";
        protected int fPort = 16080;

        public override bool HasConnection()
        {
            return (fSocket != null);
        }


        /// <summary>
        /// Shutdown is called only on a connected socket. Setting the field to null lets
        /// EnsureSocket build a new socket on the next request.
        /// </summary>
        protected void CloseSocket()
        {
            if (fSocket != null)
            {
                if (fSocket.Connected)
                {
                    fSocket.Shutdown(SocketShutdown.Both);
                }
                fSocket.Close();
                fSocket = null;
            }
        }

        protected void EnsureSocket()
        {
            if (fSocket == null)
            {
                fSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                fSocket.Blocking = true;
                // A 10 MB receive buffer lets large responses queue in the kernel while ReadAll
                // drains them.
                fSocket.ReceiveBufferSize = 10 * 1024 * 1024;
            }
            string errMsg = "";
            if (!fSocket.Connected)
            {
                IPAddress serverAddr = null;
                EndPoint endPoint = null;
                // Text that is not an IP literal is resolved through DNS, and the first IPv4
                // address is taken to match the InterNetwork socket. If the lookup finds none, the
                // code falls back to a DnsEndPoint for the same name.
                if (!IPAddress.TryParse(fServer, out serverAddr))
                {
                    try
                    {
                        IPHostEntry he = Dns.GetHostEntry(fServer);
                        serverAddr = null;
                        foreach (IPAddress addr in he.AddressList)
                        {
                            if (addr.AddressFamily == AddressFamily.InterNetwork)
                            {
                                serverAddr = addr;
                                break;
                            }
                        }
                    }
                    catch (System.Exception exc)
                    {
                        // A DNS failure keeps its message and skips Connect, so the check at the
                        // end throws with that message.
                        errMsg = exc.Message;
                    }
                }
                if (serverAddr == null)
                {
                    endPoint = new DnsEndPoint(fServer, fPort);
                }
                else
                {
                    endPoint = new IPEndPoint(serverAddr, fPort);
                }
                if (errMsg == "")
                {
                    try
                    {
                        fSocket.Connect(endPoint);
                    }
                    catch (System.Exception exc)
                    {
                        errMsg = exc.Message;
                    }
                }
            }
            // This single check covers both a failed lookup and a failed Connect. The exception
            // text carries whichever message was captured.
            if (!fSocket.Connected)
            {
                throw new System.Exception("Couldn't (re)connect to the server: \r\n" + errMsg);
            }
        }

        /// <summary>
        /// With ALength -1, reads until the peer sends zero bytes. Otherwise it loops until exactly
        /// ALength bytes have arrived, because Receive may return fewer than requested.
        /// </summary>
        private byte[] ReadAll(int ALength, int aTimeout)
        {
            MemoryStream ms;
            bool needsMemStream = (ALength == -1);
            int remain = needsMemStream ? 8192 : ALength;
            if (needsMemStream) ms = new MemoryStream(); else ms = null;
            int rcv = 0;
            int pos = 0;
            byte[] resp = new byte[remain];
            try
            {
                while (remain > 0)
                {
                    fSocket.ReceiveTimeout = aTimeout;
                    rcv = fSocket.Receive(resp, pos, remain, SocketFlags.None);
                    if (!fSocket.Connected)
                    {
                        throw new System.Net.Sockets.SocketException();
                    }
                    if (rcv > 0)
                    {
                        if (needsMemStream)
                        {
                            // In read-to-end mode, pos never advances. The same buffer is refilled
                            // from offset 0, and each chunk is copied into ms before the next
                            // Receive.
                            ms.Write(resp, 0, rcv);
                        }
                        else
                        {
                            pos += rcv;
                            remain -= rcv;
                        }
                    }
                    // Zero bytes from Receive means the peer closed. That ends read-to-end mode
                    // normally, but in fixed-length mode it means the body was cut short.
                    if ((ALength == -1) && (rcv == 0)) remain = 0;
                    // The server closed the connection before all announced bytes came.
                    if ((ALength != -1) && (rcv == 0))
                        throw new System.Net.Sockets.SocketException((int)SocketError.ConnectionReset);
                }
            }
            catch (System.Exception exc)
            {
                // The message is kept in fLastError for later lookup, and the exception still
                // propagates.
                fLastError = exc.Message;
                throw;
            }
            if (needsMemStream)
            {
                return ms.ToArray();
            }
            // Four leading 0xFF bytes mark a compressed body. For example, a 10-byte body is FF FF
            // FF FF followed by 6 bytes; of those 6, the first two are skipped, because
            // DeflateStream accepts only raw deflate data, and the remaining 4 are inflated.
            if ((ALength > 0) && (resp[0] == 0xFF) && (resp[1] == 0xFF) && (resp[2] == 0xFF) && (resp[3] == 0xFF))
            {
                using (MemoryStream zipped = new MemoryStream(resp, 4, ALength - 4))
                {
                    try
                    {
                        zipped.ReadByte();
                        zipped.ReadByte();
                        DeflateStream ds = new DeflateStream(zipped, CompressionMode.Decompress);
                        using (MemoryStream unzipped = new MemoryStream())
                        {
                            byte[] buffer = new byte[5 * 1024 * 1024];
                            int cnt;
                            while ((cnt = ds.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                unzipped.Write(buffer, 0, cnt);
                            }
                            return unzipped.ToArray();
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Frames a request as a 4-byte length in machine byte order, followed by the payload. For
        /// example, a 300-byte request on a little-endian machine is preceded by 2C 01 00 00.
        /// </summary>
        private void SendAll(byte[] aBuffer)
        {
            byte[] r = BitConverter.GetBytes(aBuffer.Length);
            fSocket.Send(r, r.Length, SocketFlags.None);
            fSocket.Send(aBuffer, aBuffer.Length, SocketFlags.None);
        }

        /// <summary>
        /// Returns the raw response body. aBufSize is sent to the server as BufSize and does not
        /// limit what is read back.
        /// </summary>
        private byte[] DoAction(string anAction, string aParams, int aBufSize)
        {
            byte[] resp = null;
            NxDbConnectionStringBuilder connection = new NxDbConnectionStringBuilder();
            connection.ConnectionString = aParams;
            int timeout = 30 * 1000;
            if (connection.ContainsKey("Timeout"))
            {
                timeout = Convert.ToInt32(connection["Timeout"]);
            }
            // The socket waits 5 seconds longer than the Timeout value the server receives. For
            // example, the default 30000 ms becomes 35000 ms.
            timeout += 5 * 1000;

            try
            {
                resp = DownloadData(string.Format("Action={0}&BufSize={1}&{2}", anAction, aBufSize, aParams), timeout);
            }
            catch (System.Exception exc)
            {
                // Any failure triggers exactly one retry on a new connection, since DownloadData
                // already closed the socket. If the retry fails, that exception reaches the
                // caller.
                if (exc != null)
                {
                    resp = DownloadData(string.Format("Action={0}&BufSize={1}&{2}", anAction, aBufSize, aParams), timeout);
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns a numeric result: the first four response bytes, or -1 for a null response, or
        /// -99 after a non-socket error. Unlike the byte overload, it adds no timeout margin.
        /// </summary>
        private long DoAction(string anAction, string aParams)
        {
            try
            {
                NxDbConnectionStringBuilder connection = new NxDbConnectionStringBuilder();
                connection.ConnectionString = aParams;
                int timeout = 30 * 1000;
                if (connection.ContainsKey("Timeout"))
                {
                    timeout = Convert.ToInt32(connection["Timeout"]);
                }
                byte[] resp = DownloadData(string.Format("Action={0}&BufSize=100&{1}", anAction, aParams), timeout);
                if (resp == null) return -1;
                // The bytes are read as an unsigned 32-bit value. For example, 05 00 00 00 on a
                // little-endian machine yields 5.
                return BitConverter.ToUInt32(resp, 0);
            }
            catch (System.Exception exc)
            {
                // The exact type name is compared, so a class derived from SocketException takes
                // the -99 path rather than being rethrown.
                if (exc.GetType().ToString().Equals("System.Net.Sockets.SocketException"))
                {
                    throw;
                }
                else
                {
                    fLastError = exc.Message;
                    return -99;
                }
            }
        }

        private string Server
        {
            get
            {
                return fServer;
            }
            set
            {
                fServer = value;
            }
        }

        private int Port
        {
            get
            {
                return fPort;
            }
            set
            {
                fPort = value;
            }
        }

        protected int fCounter = 1;
        private byte[] DownloadData(string aDownloadUrl, int aTimeout)
        {
            byte[] resp = null;
            // Start and End carry the same counter value around the request, for example
            // "Start=7&Action=...&End=7"; the counter then becomes 8.
            string req = string.Format("Start={0}&{1}&End={0}", fCounter++, aDownloadUrl);
            // ASCIIEncoding.Default is Encoding.Default, the system's default encoding, not plain
            // ASCII. The request text ends with "\n\r".
            byte[] byteData = ASCIIEncoding.Default.GetBytes(req + "\n\r");
            EnsureSocket();
            try
            {
                SendAll(byteData);
                // The first four bytes give the body length; a negative value means an error
                // message follows.
                resp = ReadAll(4, aTimeout);
                int readLen = BitConverter.ToInt32(resp, 0);
                try
                {
                    // For example, a header of -12 reads 12 bytes, decodes them as text and throws
                    // that text as the exception message.
                    if (readLen < 0)
                    {
                        resp = ReadAll(-readLen, aTimeout);
                        throw new System.Exception(ASCIIEncoding.Default.GetString(resp, 0, resp.Length));
                    }
                    resp = ReadAll(readLen, aTimeout);
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                // The socket is closed even when sending, reading or the error path throws, so
                // every request opens a new connection.
                CloseSocket();
            }
            return resp;
        }

        protected void CheckValidConnection(long aConnectionID)
        {
        }
        public override long CreateConnection(NxDbConnectionStringBuilder aConnectParams)
        {
            // The target must be set before this first request, because DownloadData connects to
            // fServer and fPort.
            fServer = (string)aConnectParams["Server"];
            fPort = aConnectParams.Port;
            return DoAction("CreateConnection", aConnectParams.ConnectionString);
        }
        public override long FreeConnection(long aConnectionID)
        {
            return DoAction("FreeConnection", "CID=" + aConnectionID.ToString());
        }
        public override long OpenConnection(long aConnectionID)
        {
            CheckValidConnection(aConnectionID);
            return DoAction("OpenConnection", "CID=" + aConnectionID.ToString());
        }

        /// <summary>
        /// Any exception from the server call is swallowed, and the method then returns 0.
        /// </summary>
        public override long CloseConnection(long aConnectionID)
        {
            long _return_value = 0;
            CheckValidConnection(aConnectionID);
            try
            {
                _return_value = DoAction("CloseConnection", "CID=" + aConnectionID.ToString());
            }
            catch (System.Exception)
            {
            }
            return _return_value;
        }

        protected void CheckValidStatement(long aStatementID)
        {
        }
        public override long CreateStatement(long aConnectionID)
        {
            CheckValidConnection(aConnectionID);
            return DoAction("CreateStatement", "CID=" + aConnectionID.ToString());
        }

        public override long FreeStatement(long aStatementID)
        {
            long _return_value = 0;
            // Statement IDs of zero or less are not sent to the server and give 0.
            if (aStatementID > 0)
            {
                _return_value = DoAction("FreeStatement", "SID=" + aStatementID.ToString());
            }
            return _return_value;
        }

        public override long GetDBEngines(out string aEngines)
        {
            // Reports a fixed single engine name without contacting the server.
            aEngines = "ZenlaRioDirect";
            return 1;
        }

        public override long GetCatalog(long aConnectionID, string aType, out string aCatalogue)
        {
            CheckValidConnection(aConnectionID);
            string cmd = string.Format("CID={0}&TYPE={1}", aConnectionID, aType);
            byte[] resp = DoAction("GC", cmd, 128000);
            // Null padding and surrounding whitespace or line breaks are removed from the catalog
            // text.
            aCatalogue = ASCIIEncoding.Default.GetString(resp, 0, resp.Length).Trim(new char[] { '\0', ' ', '\r', '\n' });
            return 1;
        }

        public override long GetLastError(long aConnectionID, out string aValue)
        {
            // A null response is reported as "(unknown error)" instead of failing.
            byte[] resp = DoAction("LE", "CID=" + aConnectionID.ToString(), 16 * 4000);
            if ((resp != null))
            {
                aValue = ASCIIEncoding.Default.GetString(resp, 0, resp.Length);
            }
            else
            {
                aValue = "(unknown error)";
            }
            return 1;
        }

        public override long StartTransaction(long aConnectionID)
        {
            CheckValidConnection(aConnectionID);
            return DoAction("StartTransaction", "CID=" + aConnectionID.ToString());
        }

        public override long Rollback(long aConnectionID)
        {
            CheckValidConnection(aConnectionID);
            return DoAction("Rollback", "CID=" + aConnectionID.ToString());
        }

        public override long Commit(long aConnectionID)
        {
            CheckValidConnection(aConnectionID);
            return DoAction("Commit", "CID=" + aConnectionID.ToString());
        }

        public override long ExecuteStatementEx(string aConnectionString, long aStatementID, string aCMD, bool aIncludeBlobs,
            ref int aBufSize, out byte[] aBuffer, NxParameterCollection aparameters)
        {
            CheckValidStatement(aStatementID);
            // URL-encoding keeps any '&' or '=' inside the command from splitting the key=value
            // request text.
            aCMD = HttpUtility.UrlEncode(aCMD);
            byte[] resp = null;
            try
            {
                resp = DoAction("ExecB",
                                string.Format("SID={0}&ParamCount={1}&CMD={2}&Blobs={3}",
                                    aStatementID, aparameters.Count, aCMD, aIncludeBlobs), aBufSize);

                // The caller gets a copy of the response, and aBufSize is updated through ref to
                // its actual length.
                aBuffer = new byte[resp.Length];
                aBufSize = aBuffer.Length;
                resp.CopyTo(aBuffer, 0);
            }
            catch
            {
                throw;
            }
            return 1;
        }

        public override long SetParam(long aStatementID, byte[] aParameterName, byte aParameterType, int aLength, byte[] aData,
            bool IsNull)
        {
            CheckValidStatement(aStatementID);
            // The parameter name is decoded as ASCII, and the value is passed through
            // StringTools.toHex. The null flag is appended as 1 or 0.
            string cmd = string.Format("SID={0}&ParamName={1}&Type={2}&Data={3}",
                aStatementID, ASCIIEncoding.ASCII.GetString(aParameterName, 0, aParameterName.Length),
                aParameterType, StringTools.toHex(aData));
            if (IsNull)
            {
                cmd += "&IsNull=1";
            }
            else
            {
                cmd += "&IsNull=0";
            }
            return DoAction("SetParam", cmd);
        }
        public override long GetRecordsEx(long aStatementID, bool aIncludeBlobs, int aBufSize, out byte[] aBuffer)
        {
            CheckValidStatement(aStatementID);

            // Fetches records for the statement. The result is copied into aBuffer the same way
            // ExecuteStatementEx does.
            byte[] resp = DoAction("NR",
                        string.Format("SID={0}&Blobs={1}",
                            aStatementID, aIncludeBlobs),
                        aBufSize);

            aBuffer = new byte[resp.Length];
            aBufSize = aBuffer.Length;
            resp.CopyTo(aBuffer, 0);
            return 1;
        }



    }
}

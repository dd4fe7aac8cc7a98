/*
 * Connection classes for the provider. NxBaseConnection keeps its settings in an
 * NxDbConnectionStringBuilder and its state in two fields: fProxy and the Open state are set only
 * after the proxy's server connection has been made, and Close clears both. Commands and
 * transactions are created against the connection object itself. NxConnection adds constructors
 * and cloning.
 */
using System;
using System.Data;
using System.Data.Common;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// How a connection reaches the server.
	/// </summary>
	public enum NxConnectionType
	{
		nxctTCPDirect,
		nxctNative,
		nxctInterface
	}

	/// <summary>
	/// Connection to a ZenlaRio server. Open creates the server connection through an
	/// NxDatasetProxy, which picks the access layer from the connection string; Close closes and
	/// frees it again.
	/// </summary>
	public class NxBaseConnection : DbConnection
	{
		protected NxDbConnectionStringBuilder fConnectionParams;
		/// <summary>
		/// Set only while the connection is Open; null whenever it is Closed.
		/// </summary>
		private NxDatasetProxy fProxy = null;
		private ConnectionState fState = ConnectionState.Closed;

		public NxBaseConnection(NxDbConnectionStringBuilder aConnectionParams)
		{
			fConnectionParams = aConnectionParams;
		}

		public NxDatasetProxy NxDatasetProxy
		{
			get { return fProxy; }
		}

		public override string ConnectionString
		{
			get { return fConnectionParams.ConnectionString; }
			set { fConnectionParams.ConnectionString = value; }
		}

		public override int ConnectionTimeout
		{
			get { return fConnectionParams.Timeout; }
		}

		public override string Database
		{
			get { return fConnectionParams.Database; }
		}

		public override string DataSource
		{
			get { return fConnectionParams["Server"].ToString(); }
		}

		public override string ServerVersion
		{
			get { return ""; }
		}

		public override ConnectionState State
		{
			get { return fState; }
		}

		public override void Open()
		{
			// A second Open without a Close throws instead of creating another proxy.
			if (fState == ConnectionState.Open)
				throw new InvalidOperationException("Connection is already open");
			NxDatasetProxy proxy = new NxDatasetProxy(this);
			try
			{
				proxy.nxCreateConnection(fConnectionParams);
			}
			catch
			{
				// On failure the new proxy is dropped with its finalizer suppressed and the error
				// is rethrown; fProxy and fState are left untouched, so the connection stays
				// Closed.
				GC.SuppressFinalize(proxy);
				throw;
			}
			fProxy = proxy;
			fState = ConnectionState.Open;
		}

		public override void Close()
		{
			// Close on a connection that is already closed does nothing beyond setting Closed
			// again.
			if (fProxy != null)
				fProxy.Dispose();
			fProxy = null;
			fState = ConnectionState.Closed;
		}

		public override void ChangeDatabase(string databaseName)
		{
			// The state is read before Close clears it; if the reopen fails, the connection stays
			// Closed with the new database name kept.
			bool reopen = fState == ConnectionState.Open;
			Close();
			fConnectionParams.Database = databaseName;
			if (reopen)
				Open();
		}

		public new NxTransaction BeginTransaction()
		{
			return new NxTransaction(this);
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return new NxTransaction(this);
		}

		public new NxCommand CreateCommand()
		{
			return new NxCommand(this);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new NxCommand(this);
		}

		protected override void Dispose(bool disposing)
		{
			// Only an explicit Dispose closes the connection; a finalizer call leaves the proxy
			// alone.
			if (disposing)
				Close();
			base.Dispose(disposing);
		}
	}

	public class NxConnection : NxBaseConnection, ICloneable
	{
		public NxConnection() : base(new NxDbConnectionStringBuilder(""))
		{
		}

		public NxConnection(string aConnectionString) : base(new NxDbConnectionStringBuilder(aConnectionString))
		{
		}

		public NxConnection(NxDbConnectionStringBuilder aConnectionParams) : base(aConnectionParams)
		{
		}

		public object Clone()
		{
			// The clone gets its own builder, made from the connection string, and starts Closed.
			return new NxConnection(ConnectionString);
		}
	}
}

/*
 * Wraps a connection's dataset proxy transaction as a DbTransaction: constructing it starts the
 * transaction, Commit or Rollback ends it, and disposing rolls back only if neither has run.
 */
using System;
using System.Data;
using System.Data.Common;

namespace ZenlaRio.ADOProvider
{
	public class NxTransaction : DbTransaction
	{
		public override IsolationLevel IsolationLevel
		{
			// Always reports ReadCommitted; this class never sets an isolation level on the proxy.
			get { return IsolationLevel.ReadCommitted; }
		}

		public NxTransaction(NxBaseConnection aConnection)
		{
			fConnection = aConnection;
			fConnection.NxDatasetProxy.StartTransaction();
			this.fIsOpen = true;
		}

		public override void Commit()
		{
			fConnection.NxDatasetProxy.Commit();
			this.fIsOpen = false;
		}

		public override void Rollback()
		{
			fConnection.NxDatasetProxy.Rollback();
			this.fIsOpen = false;
		}

		private NxBaseConnection fConnection;
		/// <summary>
		/// Set on start and cleared by Commit or Rollback, so Dispose does not roll back a
		/// transaction that has already ended.
		/// </summary>
		private bool fIsOpen;

		protected override DbConnection DbConnection
		{
			get { return fConnection; }
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if ((this.Connection != null) && fIsOpen)
				{
					this.Rollback();
				}
			}
		}
	}
}

/*
 * Wraps an engine session: it lists the aliases as a one-column DataTable and opens a database by
 * alias name as a Database object.
 */
using System.Data;

using ZenlaRio.InterOp;
using ZenlaRio.InterOp.Interfaces;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Base;

namespace ZenlaRio.DB
{
	/// <summary>
	/// Summary description for Session.
	/// </summary>
	public class Session
	{
		private InxSession _session = null;

		public Session(InxSession session)
		{
			_session = session;
		}

		public System.Data.DataTable AliasesAsDataTable()
		{
			System.Data.DataTable dt = new System.Data.DataTable();
			dt.Columns.Clear();
			dt.Columns.Add("AliasName");

			int num;
			// Each engine call goes through nxCheck. A nonzero code from the count or from any
			// name lookup throws, so no partial table is returned.
			ServerEngine.nxCheck(_session.AliasCount(out num), _session as InxErrorInt);

			for (int i = 0; i < num; i++)
			{
				System.Data.DataRow rw = dt.NewRow();
				string anAliasName;
				ServerEngine.nxCheck(_session.AliasName(i, out anAliasName), _session as InxErrorInt);
				rw[0]=anAliasName;
				dt.Rows.Add(rw);
				}
			
			return dt;
		}

		public Database GetDatabase(string anAliasName, bool aReadOnly, bool aExclusive, int aTimeout)
		{
			InxDatabase db;
			// Throws on a nonzero code before any Database is wrapped.
			ServerEngine.nxCheck(_session.DatabaseByName(anAliasName,aReadOnly,aExclusive,aTimeout,out db), _session as InxErrorInt);
			return new Database(db);
		}

		public InxSession iSession
		{
			get{return _session;}
		}



	}
}

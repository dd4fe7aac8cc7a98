using System.Collections;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Summary description for Columns.
	/// </summary>
	/// 
	public class NxColumns
	{
		private ArrayList fInternalColumns = null;
		private ArrayList fColumns = null;
		private NxDataset fDataset = null;

		public NxColumns(NxDataset aDataset, int ColumnCount)
		{
			fDataset = aDataset;

			// Create columns
			fInternalColumns = new ArrayList(ColumnCount);

			for (int iIndex = 0; iIndex < ColumnCount; iIndex++) 
				fInternalColumns.Add( new NxColumn(fDataset)  );
		}

		// Property Accessors
		public NxColumn this [int anindex] 
		{
			get { return (NxColumn) fColumns[(anindex)]; }
		}

		public NxColumn InternalColumn(int anindex)
		{
			return (NxColumn) fInternalColumns[(anindex)];
		}

		public int Count
		{
			get { return fColumns.Count; }
		}

		public int InternalCount
		{
			get { return fInternalColumns.Count; }
		}

		/// <summary>
		/// Work out column locations and required buffer size
		/// </summary>
		public int nxCalcColumns()
		{
			int result = 0;
			// Rebuilt on every call; the indexer and Count read this list and work only after this
			// has run.
			fColumns = new ArrayList();

			// Work out where the columns start, stop and how big they are
			for (int iIndex = 0; iIndex < fInternalColumns.Count; iIndex++) 
			{
				// Offsets run over all columns, hidden ones included: lengths 4, 10 and 2 give
				// positions 0, 4 and 14.
				InternalColumn(iIndex).Position = result;
				result += InternalColumn(iIndex).PhysicalLength;
				if (InternalColumn(iIndex).Visible) fColumns.Add(InternalColumn(iIndex));
			}

			// One more than the total, 17 in that example; callers subtract the 1.
			return result + 1;
		}
	}
}

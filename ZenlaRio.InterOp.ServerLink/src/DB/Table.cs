namespace ZenlaRio.DB
{
	/// <summary>
	/// The Table Class
	/// </summary>

	public class Table
	{
		/// <summary>
		/// Holds only the name; it never opens or checks that the table exists.
		/// </summary>
		private string _tablename = "";

		/// <summary>
		/// Constructor with tablename param
		/// </summary>
		/// <param name="tablename"></param>
		public Table(string tablename)
		{
			// Stored as given, so null or empty names pass through unchanged.
			_tablename = tablename;			
		}
		
		/// <summary>
		/// Read-only property 
		/// </summary>
		public string TableName
		{
			get { return _tablename; }
		}
	}
}

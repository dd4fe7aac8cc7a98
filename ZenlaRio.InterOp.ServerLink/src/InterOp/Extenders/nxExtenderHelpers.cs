using ZenlaRio.InterOp.Base;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Interfaces;

namespace ZenlaRio.InterOp.Extenders
{
	/// <summary>
	/// Helper class to provide functions inside Script
	/// </summary>
	public class nxExtenderHelpers
	{
		static nxExtenderHelpers()
		{
		}

		/// <summary>
		/// Returns "name = value; " for each field, taking names from the cursor and values from
		/// aData by the same index.
		/// </summary>
		public static string PrintFieldData(InxCursor aCursor, InxFields aData)
		{

			string res = "";
			object o = null;
	
			for (int i=0; i <	 aCursor.FieldCount(); i++)
			{

				o = aData.get_FieldValueByIndex(i);
				// A null field value prints as an empty value.
				res = res.Insert(res.Length, aCursor.FieldName(i) + " = " + System.Convert.ToString(o) + "; " ) ;
			}
			
			return res;
		}
	}
}

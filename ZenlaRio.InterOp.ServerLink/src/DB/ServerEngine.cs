using System;

using ZenlaRio.InterOp;
using ZenlaRio.InterOp.Interfaces;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Base;

namespace ZenlaRio.DB
{
	/// <summary>
	/// Summary description for ServerEngine
	/// </summary>
	public class ServerEngine
	{
		private	ZenlaRio.InterOp.Interfaces.InxServerEngine _serverengine = null;

		public ServerEngine(ZenlaRio.InterOp.Interfaces.InxServerEngine serverengine)
		{
			_serverengine = serverengine;
		}


		/// <summary>
		/// A nonzero result code from the engine throws with the engine's last error text.
		/// </summary>
		public Session GetSession(string aUserName, string aPassword, int aTimeOut)
		{
			InxSession iss=null;
			nxCheck(_serverengine.GetSession(aUserName, aPassword, aTimeOut, out iss), _serverengine as InxErrorInt);
			return new Session(iss);
		}
		
		public InxServerEngine iServerEngine
		{
			get{return _serverengine;}
		}	


		// this static function allows an error object to check the return value and throw an exception
		// if an error occured, this function is also available to custom errors that want to check if an error
		// occured in base nexus objects but do not want to make a call to the base object. 
		public static int nxCheck(int acode, InxErrorInt info)
		{
			// Zero means success; any other code throws with the object's last error text.
			if (acode != 0)
			{
				// info is used only on failure, so a null info throws only when acode is nonzero.
				string s = info.LastError();
				string msg = "Error: " + s;
				Exception e = new Exception(msg);
				throw(e);
			}
			// Only reached when acode is zero, so the return value is always 0.
			return acode;
		}
	}
}

using System;
using System.Data;
using System.Diagnostics;

using ZenlaRio.InterOp.Interfaces;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Base;

namespace ZenlaRio.InterOp.Base
{
	/// <summary>
	/// Summary description for nxBaseServerLink.
	/// </summary>
	public class nxBaseServerLink : InxBaseServerLink
	{
		protected InxInterOpDebug	fDebug = null;
		protected InxServerEngine	fServerEngine = null;
		protected string			fSettings = "";
		

		/// <summary>
		/// InitializeClass runs during base construction, before any derived constructor body.
		/// </summary>
		public	nxBaseServerLink()
		{
			Trace.WriteLine("nxBaseServerLink()");
			InitializeClass();
		}
		
		/// <summary>
		/// Virtual function that can be overridden to use it as a form of constructor
		/// </summary>
		
		protected virtual void InitializeClass()
		{
			Trace.WriteLine("nxBaseServerLink.InitializeClass()");
		}
		
		// helper function for debug output, the base only writes a trace line
		public virtual void AddDebug(string aString)
		{
			Trace.WriteLine("nxBaseServerLink.AddDebug()");
		}

		// save passed Variables and setup the link
		// this function is called by Nexus Core when it loads
		// your link, it is your chance to initialize your link
		// and properly setup other objects
		// (returns 0 on success < 0 on failure)
		public virtual int Setup(InxInterOpDebug aDebug, InxServerEngine aServerEngine,string aSettings)
		{
			Trace.WriteLine("nxBaseServerLink.Setup()");
			fDebug = aDebug;
			fServerEngine = aServerEngine;
			Trace.WriteLine("Setup");

			// the debug object allows you to output data to the Debug
			// tab of the administration utility
			fSettings = aSettings;
			// Settings text is written to trace output as received.
			Trace.WriteLine("Settings: "+fSettings);

			//the server engine gives access to the database objects:
			// GetSession -> GetDatabase -> GetTable
			StaticServerEngine.ServerEngine = aServerEngine;


			//output some debug info:
			AddDebug("ZenlaRio -> .NET link initialized");
			// Goes through the virtual AddDebug, so an override decides where this text ends up.
			AddDebug(".NET Runtime Version: "+Environment.Version.ToString());
			// Any code other than 0 signals failure to the caller.
			return 0;
		}	

		// Called when ZenlaRio is starting
		public virtual int Start(int dummy)
		{
			Trace.WriteLine("nxBaseServerLink.Start()");
			return 0;
		}

		// Called when ZenlaRio is stopping
		public virtual int Stop(int dummy)
		{
			Trace.WriteLine("nxBaseServerLink.Stop()");
			return 0;
		}

		// Your link can accept commands and get data from the ZenlaRio server 
		// using key-value pairs
		public virtual int GetData(string aDataName, out object Data)
		{
			Trace.WriteLine("nxBaseServerLink.GetData()");
			Data = null;
			return 0;
		}

		public virtual int SetData(string aDataName, object Data)
		{
			// Only the local copy is cleared; the caller's object is unaffected.
			Trace.WriteLine("nxBaseServerLink.SetData()");
			Data = null;
			return 0;
		}
	}
}

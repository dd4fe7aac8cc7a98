// General rules of thumb for interoperaility with .NET:
// - method arguments of reference parameters should be declared via the "ref" or "out" modifiers
// - managed, reference parameters must be marked with an extra level of indirection (i.e. a "pointer")
// - values types are passed by value or by reference, depending on the method signature
// - all parameters must have a type
// - COM objects are instantiated by creating an instance of the class and then casting the object to an
// interface pointer
// - COM object's methods are invoked by accessing the methods as they appear in the vTable (identified as an
// interface GUID)
// - right-to-left marshaling must use the MarshalAs attribute for every managed field that interops with
// the unmanaged side
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using ZenlaRio.InterOp.Base;
using ZenlaRio.InterOp.Extenders;
using ZenlaRio.InterOp.Interfaces;

namespace ZenlaRio.InterOp.Base
{
	/// <summary>
	/// Class implementation of a static interface to the extenders plug-in system in ZenlaRio. It holds
	/// the server engine supplied by ZenlaRio.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Extenders presents a dynamic mechanism for extending the behavior of the ZenlaRio server to external applications.
	/// </para>
	/// </remarks>
	public class StaticServerEngine
	{
		//server engine is supplied to us by ZenlaRio
		public static InxServerEngine ServerEngine=null;
		
		//get the ServerEngine as an IntPtr
		public static IntPtr GetServerEngine()
		{
			Trace.WriteLine("static public IntPtr GetServerEngine()");
			// Returns a raw IUnknown pointer with a reference added, which the caller must
			// release.
			return Marshal.GetIUnknownForObject(ServerEngine);
		}
	}
}

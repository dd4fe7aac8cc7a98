using System;

using ZenlaRio.InterOp.Base;
using ZenlaRio.InterOp.Interfaces;

namespace ZenlaRio.InterOp.Extenders
{
	/// <summary>
	/// The Base Extender object is intended to provide a template for your link.
	/// it defaults to not being interested in anything and not processing any events.
	/// You can override these functions in a descendant object to add code relevant
	/// to your environment.
	/// </summary>
	/// 
	public class nxBaseExtender : nxBaseServerLink, InxBaseExtender
	{
		public	nxBaseExtender()
		{

		}

		/// <summary>
		/// Empty, so every BaseAddDebug call does nothing and adds no output.
		/// </summary>
		protected void BaseAddDebug(string astring)
		{
		}

		/// this function determines if your extender is interested in
		/// recieving messages for a given event, you should return true
		/// if you want to receive the messages and false otherwise.
		/// The Base is not interested in anything.
		protected virtual bool InternalInterestedIn(InxExtendedObject anObject)
		{
			BaseAddDebug("InternalInterestedIn: " + anObject.Type().ToString());

			return false;
		}

		/// this function calls the internal function and returns the result. 
		/// this function is not made directly inheritable because it can 
		/// add debug information before or after the internal call. 
		/// Note: you should not override this function in practice. Sonly
		/// override InternalInterestedIn
		public bool InterestedIn(InxExtendedObject anObject)
		{
			BaseAddDebug("InterestedIn: " + anObject.Type().ToString());
			bool res = InternalInterestedIn(anObject);
			BaseAddDebug("Am interested? - " + res.ToString());
			return res;
		}

		/// this function is the function that processes events. it determines the
		/// type and then passes to a virutal function for that event. Note that the 
		/// actual event pointers are not really typed so that you can get a base typed
		/// pointer and then cast to an int this function casts the base type into the
		/// appropriate derived interface type. You should override the file functions that
		/// are of interest to your extender. 
		/// Note: you should not override this function in practice. Only
		/// override the desired eventxx functions.
		public int TriggerEvent(nxExtenderEvent anEvent, InxEventBase aData)
		{
			BaseAddDebug("TriggerEvent: " + anEvent.ToString());
			switch (anEvent)
			{
				//record events--------
				case nxExtenderEvent.eaRecordModify:
					// aData is cast with as, so a mismatched event object reaches the handler as
					// null.
					return RecordModify(aData as InxEventRecordModify);
				case nxExtenderEvent.eaRecordGet:
					return RecordGet(aData as InxEventRecordGet);
				case nxExtenderEvent.eaRecordDelete:
					return RecordDelete(aData as InxEventRecordDelete);
				case nxExtenderEvent.eaRecordInsert:
					return RecordInsert(aData as InxEventRecordInsert);
				
				default:
					return -1;
			}
		}


		//record functions:
		public virtual int RecordModify(InxEventRecordModify aData)
		{
			BaseAddDebug("RecordModify");
			return 0;
		}
		public virtual int RecordGet(InxEventRecordGet aData)
		{
			BaseAddDebug("RecordGet");
			return 0;
		}
		public virtual int RecordDelete(InxEventRecordDelete aData)
		{
			BaseAddDebug("RecordDelete");
			return 0;
		}
		public virtual int RecordInsert(InxEventRecordInsert aData)
		{
			BaseAddDebug("RecordInsert");
			return 0;
		}
	}
}

/*
 * Declares the enums and COM interfaces shared between the engine and managed code: object kinds,
 * extender event codes, field type codes, and the server-link, extender, event, session, database,
 * cursor and field interfaces that the DB wrappers and base classes call. Because they are
 * IUnknown-based, each interface is called by slot, so members must keep their declared order.
 * Enum values cross as plain integers.
 */
using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;


namespace ZenlaRio.InterOp.Interfaces
{
	/// <summary>
	/// Implicit values 0 to 2, returned by InxExtendedObject.Type.
	/// </summary>
	public enum nxObjectType 
	{
		otCursor,
		otDatabase,
		otSession
	}
	
	/// <summary>
	/// Values run from 0 in declaration order, so eaRecordGet is 25 and eaRecordDelete is 28.
	/// Adding or moving an entry shifts every later code. nxBaseExtender.TriggerEvent handles only
	/// the four record events and returns -1 for the rest.
	/// </summary>
	public enum nxExtenderEvent 
	{
		//lifetime events:-----------
		eaCreate,
		eaDestroy,
		//alias events-----
		eaAliasAdd,
		eaAliasDelete,
		eaAliasModify,
		eaAliasGetList,
		eaAliasGetPath,
		//session events---
		eaCloseInactiveFolders,
		eaCloseInactiveTables,
		//transaction events--
		eaTransactionStart,
		eaTransactionCommit,
		eaTransactionRollback,
		//table events-----
		eaTableBuild,
		eaTablePack,
		eaTableRebuildIndex,
		eaTableRestructure,
		eaTableAddIndex,
		eaTableDropIndex,
		eaTableRename,
		eaTableRecover,
		eaTableDelete,
		eaTableEmpty,
		eaTableExists,
		eaTableGetDictionary,
		eaTableGetList,
		//record events--------
		eaRecordGet,
		eaRecordInsert,
		eaRecordModify,
		eaRecordDelete
	}

	/// <summary>
	/// Explicit codes returned by InxCursor.GetFieldType. Cursor.FieldsAsDataTable casts to this
	/// enum to print a name.
	/// </summary>
	public enum NxDataTypes
	{
		nxtInvisible = -1,
		nxtUnknown = 0,
		nxtBoolean = 100,
		nxtChar = 101,
		nxtWideChar = 102,
		nxtByte = 103,
		nxtWord16 = 104,
		nxtWord32 = 105,
		nxtInt8 = 106,
		nxtInt16 = 107,
		nxtInt32 = 108,
		nxtInt64 = 109,
		nxtAutoInc = 110,
		nxtSingle = 111,
		nxtDouble = 112,
		nxtExtended = 113,
		nxtCurrency = 114,
		nxtDate = 115,
		nxtTime = 116,
		nxtDateTime = 117,
		nxtInterval = 118,
		nxtBlob = 119,
		nxtBlobMemo = 120,
		nxtBlobGraphic = 121,
		nxtByteArray = 122,
		nxtShortString = 123,
		nxtNullString = 124,
		nxtWideString = 125,
		nxtRecRev = 126,
		nxtGUID = 127,
		nxtBCD = 128,
		nxtBlobWideMemo = 129,
		nxtNullStringFixed = 134,
		nxtWideStringFixed = 135
	}

	/// <summary>
	/// Given to InxBaseExtender.InterestedIn so an extender can decide from Type whether it wants
	/// events for that object.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("B2D242B1-CEF4-4B05-85E8-2675A5618EF1")]
	public interface InxExtendedObject 
	{
		nxObjectType Type();
		InxExtendableServerObject Object();
	}

	/// <summary>
	/// The server object (cursor, database or session) that an InxExtendedObject stands for; its
	/// Type() tells which of the engine interfaces it answers.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("5E1C7A2B-4D38-4F0A-9B6E-3C2D8A41F7E5")]
	public interface InxExtendableServerObject
	{
	}

	/// <summary>
	/// Implemented by nxBaseExtender. Its TriggerEvent receives data typed as InxEventBase and
	/// casts it with as to the record-event interface matching the code, so a mismatched object
	/// arrives as null.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("78BD3D57-3DF8-4118-974A-0F713CE7DA31")]
	public interface InxBaseExtender 
	{
		bool InterestedIn(InxExtendedObject anObject);
		int TriggerEvent(nxExtenderEvent anEvent, InxEventBase aData);
	}
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("39D50837-BBDD-4A96-ADA1-E1E7C38B4717")]
	public interface InxEventBase 
	{
		bool Before();
		bool Cancel();
	}

	/// <summary>
	/// Each record event exposes the affected cursor and the new field values. Modify also offers
	/// the old values and ReleaseLock, and insert offers a lock type.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("87C534FE-7B69-42F3-B6E4-192FE44B6A0D")]
	public interface InxEventRecordModify: InxEventBase
	{
		InxCursor Cursor();
		InxFields OldData();
		InxFields NewData();
		bool ReleaseLock();
	}

	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("9A9DF0F4-9CDF-4CB4-BAD2-4243FD72704A")]
	public interface InxEventRecordGet: InxEventBase
	{
		InxCursor Cursor();
		InxFields NewData();
	}

	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("DC3E3914-7DDD-4EC4-BF17-A15C79CB64D0")]
	public interface InxEventRecordDelete: InxEventBase
	{
		InxCursor Cursor();
		InxFields NewData();
	}

	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("93133ABE-9304-48D8-BC21-F5FAB670E165")]
	public interface InxEventRecordInsert: InxEventBase
	{
		InxCursor Cursor();
		InxFields NewData();
		int Locktype();
	}





	/// <summary>
	/// ServerEngine.nxCheck reads LastError after a nonzero code and throws "Error: " plus that
	/// text. The wrappers reach this interface by casting the engine object with as.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("78C7A30E-BB23-46F0-A534-9244418D3634")]
	public interface InxErrorInt 
	{
		string LastError();
	}

	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("AB89CB76-C304-40E4-96C2-FB3ED084033E")]
	public interface InxBaseServerLink 
	{
		/// <summary>
		/// nxBaseServerLink.Setup stores the debug sink, settings and engine, publishes the engine
		/// as StaticServerEngine.ServerEngine, and returns 0.
		/// </summary>
		int Setup(InxInterOpDebug aDebug, InxServerEngine aServerEngine,[MarshalAs(UnmanagedType.LPStr)] string Settings);
		int Start(int dummy);
		int Stop(int dummy);
		int GetData([MarshalAs(UnmanagedType.LPStr)] string DataName, out object Data);
		int SetData([MarshalAs(UnmanagedType.LPStr)] string DataName, object Data);
	}


	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("78C7A30E-BB23-46F0-A534-9244418D3611")]
	public interface InxInterOpDebug 
	{
		/// <summary>
		/// nxBaseServerLink keeps this as fDebug, but its own AddDebug only writes a trace line.
		/// </summary>
		void AddDebug([MarshalAs(UnmanagedType.LPStr)] string aString);
	}

	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("78C7A30E-BB23-46F0-A534-9244418D3613")]
	public interface InxWebServer 
	{
		void StartServer(int dummy);
		void StopServer(int dummy);
		void SetPort(int value);
		void SetPath([MarshalAs(UnmanagedType.LPStr)] string value);
		void SetAppDir([MarshalAs(UnmanagedType.LPStr)] string value);
	}

	/// <summary>
	/// The wrappers call these through nxCheck, treating 0 as success and reading results from the
	/// out parameters.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("7AC870A6-31E3-4C00-8157-D3E8DA9C60F4")]
	public interface InxSession 
	{
		int DatabaseByName([MarshalAs(UnmanagedType.LPStr)]string aAliasName, bool aReadOnly, bool aExclusive, int aTimeOut, out InxDatabase iDatabase);
		int AliasCount(out int count);
		int AliasName(int aIndex, [MarshalAs(UnmanagedType.LPStr)] out string aliasName);
		int Alias(int aIndex, [MarshalAs(UnmanagedType.LPStr)] out string aliasName, [MarshalAs(UnmanagedType.LPStr)] out string aliasPath);
		int AddAlias([MarshalAs(UnmanagedType.LPStr)] string aliasName, [MarshalAs(UnmanagedType.LPStr)] string aliasPath);
		int IsAlias([MarshalAs(UnmanagedType.LPStr)] string aliasName);
		int DeleteAlias([MarshalAs(UnmanagedType.LPStr)] string aliasName);
	}

	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("22C2D1D8-4A67-4084-876B-D409CD585044")]
	public interface InxDatabase 
	{
		string DatabaseName();
		/// <summary>
		/// TableCount and TableName return values directly rather than a code, so
		/// Database.TablesAsDataTable relies on exceptions instead of nxCheck.
		/// </summary>
		int TableCount();
		string TableName(int aIndex);
		int GetTable([MarshalAs(UnmanagedType.LPStr)] string aTableName, [MarshalAs(UnmanagedType.LPStr)] string aKey, bool aReadOnly, bool aExclusive, int aTimeOut, out InxCursor iCursor);
		int ExecuteQuery([MarshalAs(UnmanagedType.LPStr)] string aQuery, int aTimeOut, out InxCursor iCursor);
		int Open();
		int Close();
	}
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("8942344E-ED47-4C40-B284-268BC8D22D6F")]
	public interface InxCursor 
	{
		string TableName();
		int FieldCount();
		int FieldIndex([MarshalAs(UnmanagedType.LPStr)] string aFieldName);
		string FieldName(int aFieldIndex);
		/// <summary>
		/// Cursor.AsDataTable walks records with First, Eof and Next.
		/// </summary>
		bool Eof();
		bool Bof();
		void First();
		void Last();
		void Next();
		void Prior();
		void Edit();
		void EditBuffer();
		void Insert();
		void Post();
		void PostBuffer();
		void Cancel();
		void Delete();
		uint RecordCount();
		void EmptyTable();
		object GetFieldByName(string aFieldName);
		void SetFieldByName(string aFieldName, object aValue);
		object GetFieldByIndex(int aFieldIndex);
		void SetFieldByIndex(int aFieldIndex, object aValue);
		/// <summary>
		/// Returns a raw int code matching NxDataTypes.
		/// </summary>
		int GetFieldType(int aFieldIndex);
		int GetFieldLength(int aFieldIndex);
		bool GetFieldRequired(int aFieldIndex);
	}

	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("89C39288-12D5-47BF-9154-CBE9C74EEDFE")]
	public interface InxFields
	{
		object get_FieldValueByName(string aFieldName);
		/// <summary>
		/// nxExtenderHelpers.PrintFieldData reads values by index here and pairs each one with the
		/// cursor's FieldName for the same index.
		/// </summary>
		object get_FieldValueByIndex(int aFieldIndex);
		int set_FieldByName(string aFieldName, object aValue);
		int set_FieldByIndex(int aFieldIndex, object aValue);
	}


 [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 [Guid("78C7A30E-BB23-46F0-A534-9244418D3621")]
 public interface InxODataHost 
 {
	 bool Refresh();
 }
}

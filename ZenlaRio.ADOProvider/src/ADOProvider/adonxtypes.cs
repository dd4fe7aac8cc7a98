namespace ZenlaRio.ADOProvider
{
    using System.Drawing.Design;

    /// <summary>
    /// Field type codes used by the native engine, starting at 100 with gaps; values must match the
    /// engine exactly, so never renumber them.
    /// </summary>
    public enum NxDataTypes
    {
        /// <summary>
        /// Negative marker, outside the 100-based range of real field types.
        /// </summary>
        nxtInvisible = -1,
        nxtUnknown = 0,
        nxtBoolean = 100,
        nxtChar = 0x65,
        nxtWideChar = 0x66,
        nxtByte = 0x67,
        nxtWord16 = 0x68,
        nxtWord32 = 0x69,
        nxtInt8 = 0x6a,
        nxtInt16 = 0x6b,
        nxtInt32 = 0x6c,
        nxtInt64 = 0x6d,
        nxtAutoInc = 110,
        nxtSingle = 0x6f,
        nxtDouble = 0x70,
        nxtExtended = 0x71,
        nxtCurrency = 0x72,
        nxtDate = 0x73,
        nxtTime = 0x74,
        nxtDateTime = 0x75,
        nxtInterval = 0x76,
        nxtBlob = 0x77,
        nxtBlobMemo = 120,
        nxtBlobGraphic = 0x79,
        nxtByteArray = 0x7a,
        nxtShortString = 0x7b,
        nxtNullString = 0x7c,
        nxtWideString = 0x7d,
        nxtRecRev = 0x7e,
        nxtGUID = 0x7f,
        nxtBCD = 0x80,
        nxtBlobWideMemo = 0x81,
        /// <summary>
        /// Codes jump from 0x81 to 0x86; nothing is defined in between.
        /// </summary>
        nxtNullStringFixed = 0x86,
        nxtWideStringFixed = 0x87
    }
    
    /// <summary>
    /// Raised after a row update has been applied.
    /// </summary>
    public delegate void NxRowUpdatedEventHandler(object sender, NxRowUpdatedEventArgs e);

    public delegate void NxRowUpdatingEventHandler(object sender, NxRowUpdatingEventArgs e);

    public class NxRowUpdatedEventArgs : System.Data.Common.RowUpdatedEventArgs
    {
        public NxRowUpdatedEventArgs(System.Data.DataRow row, System.Data.IDbCommand command, System.Data.StatementType statementType, System.Data.Common.DataTableMapping tableMapping)
            : base(row, command, statementType, tableMapping) { }
    }

    public class NxRowUpdatingEventArgs : System.Data.Common.RowUpdatingEventArgs
    {
        public NxRowUpdatingEventArgs(System.Data.DataRow row, System.Data.IDbCommand command, System.Data.StatementType statementType, System.Data.Common.DataTableMapping tableMapping)
            : base(row, command, statementType, tableMapping) { }
    }

    /// <summary>
    /// A value converted for the server: its bytes and their count.
    /// </summary>
    public struct ConversionResult
    {
        public byte[] Value;
        public int Length;
    }

    /// <summary>
    /// Field types of the older, BDE-style type system.
    /// </summary>
    public enum NxBdeDataTypes
    {
        ftUnknown, ftString, ftSmallint, ftInteger, ftWord, ftBoolean, ftFloat, ftCurrency, ftBCD,
        ftDate, ftTime, ftDateTime, ftBytes, ftVarBytes, ftAutoInc, ftBlob, ftBIGINT, ftGuid
    }

}

/*
 * Defines value types shared across the provider: two enums of field type codes, row-update
 * delegates and event args built on the ADO.NET DataAdapter base classes, and a struct that
 * carries a converted value's bytes. The enums' numeric values are what the code exchanges, so
 * their numbers must stay fixed.
 */
namespace ZenlaRio.ADOProvider
{
    using System.Drawing.Design;

    /// <summary>
    /// Codes are set explicitly and are not contiguous, so an int cast to this enum that matches no
    /// member still converts without error but has no name.
    /// </summary>
    public enum NxDataTypes
    {
        /// <summary>
        /// This is the only negative code, so it alone falls outside the byte range 0 to 255 that
        /// the other codes share.
        /// </summary>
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
        /// <summary>
        /// Codes jump from 129 to 134; nothing is defined in between.
        /// </summary>
        nxtNullStringFixed = 134,
        nxtWideStringFixed = 135
    }
    
    public delegate void NxRowUpdatedEventHandler(object sender, NxRowUpdatedEventArgs e);

    public delegate void NxRowUpdatingEventHandler(object sender, NxRowUpdatingEventArgs e);

    public class NxRowUpdatedEventArgs : System.Data.Common.RowUpdatedEventArgs
    {
        /// <summary>
        /// Adds nothing to the base type; the constructor passes row, command, statement type and
        /// table mapping straight through.
        /// </summary>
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
        /// <summary>
        /// A default ConversionResult has Value null and Length 0, and copying the struct shares
        /// the same array rather than duplicating its bytes.
        /// </summary>
        public byte[] Value;
        public int Length;
    }

    /// <summary>
    /// Field types of the older, BDE-style type system.
    /// </summary>
    public enum NxBdeDataTypes
    {
        /// <summary>
        /// Members take implicit values from 0 in order, so ftString is 1 and ftGuid is 17; adding
        /// a member anywhere but the end renumbers every later one.
        /// </summary>
        ftUnknown, ftString, ftSmallint, ftInteger, ftWord, ftBoolean, ftFloat, ftCurrency, ftBCD,
        ftDate, ftTime, ftDateTime, ftBytes, ftVarBytes, ftAutoInc, ftBlob, ftBIGINT, ftGuid
    }

}

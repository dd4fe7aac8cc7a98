/*
 * Maps between NxDataTypes, NxBdeDataTypes, ADO.NET DbType, CLR types, SQL type names and the
 * short type-name strings used by BDPTypeString. It also turns .NET values into ConversionResult
 * byte buffers and turns database text back into .NET values. On the outgoing side, the
 * one-argument ConvertDotNetValue overload picks a DbType from the value's exact runtime type and
 * hands it to the DbType overload, which formats and encodes it. On the incoming side,
 * ConvertNXValue parses text for a known DbType. Binary data can also be written as bracketed hex
 * by EscapeNxBlob and read back by UnEscapeNxBlob. Every member is static, and the only shared
 * state is StringEscape, which supplies the quote in date and time literals and in error messages.
 */
#pragma warning disable CS8618, CS8603, CS8632, CS8625, CS8600, CS8602, CS8604, CS1591, CS8073, CS8601, CS8625

using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.Drawing.Text;
using System.Xml.XPath;
using System.Globalization;
using ZenlaRio.Tools;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Stateless collection of static lookups and converters; nothing needs to be created or
	/// initialised before calling any member.
	/// </summary>
	[CoverageExclude]
	public class NxTypeConverter
	{
		/// <summary>
		/// Quote character wrapped around DATE and TIMESTAMP literals in ConvertDotNetValue and
		/// appended in its error messages; it is a writable static, so assigning it changes those
		/// literals for every caller.
		/// </summary>
		public static string StringEscape = "'";

		/// <summary>
		/// Returns "String" whatever DbType is passed in; the argument is not read.
		/// </summary>
		public static string NxTypeName(DbType enmNxType)
		{
			string Result =  "String";
			return Result;
		}

		/// <summary>
		/// Only the four blob kinds count; nxtByteArray and the string types return false even
		/// though they also carry variable-length data.
		/// </summary>
		public static Boolean IsBlob(NxDataTypes enmNxType)
		{ 
			switch(enmNxType)
			{
				case NxDataTypes.nxtBlob:
				case NxDataTypes.nxtBlobMemo:
				case NxDataTypes.nxtBlobGraphic:
				case NxDataTypes.nxtBlobWideMemo:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Derives SQL column metadata from SQLType, so any type that SQLType throws on
		/// (nxtExtended, unlisted values) throws here too. Max precision and scale are always
		/// reported as 0, and every type is reported as searchable; only the need-precision and
		/// need-scale flags vary by type.
		/// </summary>
		public static Boolean SQLInfo(
				NxDataTypes enmNxType,
				out string oSQLType,
				out Int32 oMaxPrecision,
				out Int32 oMaxScale,
				out Boolean oNeedPrecision,
				out Boolean oNeedScale,
				out Boolean oSearchable)
		{
			oSQLType = SQLType(enmNxType);
			oMaxPrecision = 0;
			oMaxScale = 0;
			oNeedPrecision =false;
			oNeedScale = false;
			oSearchable = true;
			// Length-bearing types (byte array and the three variable string kinds) need a
			// precision, taken as their length; nxtBCD needs both precision and scale. Fixed
			// string kinds and all other types need neither.
			switch(enmNxType)
			{
				case NxDataTypes.nxtByteArray:
				case NxDataTypes.nxtShortString:
				case NxDataTypes.nxtNullString:
				case NxDataTypes.nxtWideString:
					oNeedPrecision = true;				
					break;
				case NxDataTypes.nxtBCD:
					oNeedPrecision = true;
					oNeedScale = true;
					break;
				default:
					break;
			}
			// SQLType returns an empty name only for nxtInterval, so that is the one type for
			// which this reports false while still filling the out values.
			if (oSQLType == "")
				{return false;}
			else
				{return true;}
		}

		/// <summary>
		/// Produces a type-name string for each NxDataTypes value; nxtExtended and unlisted values
		/// throw. This is not an exact inverse of NxDataTypeFromBDPString: for example
		/// nxtWideString gives "String", which maps back to nxtNullString, and nxtCurrency gives
		/// "Decimal", which maps back to nxtBCD.
		/// </summary>
		public static string BDPTypeString(NxDataTypes nxType)
		{
			string Result = "Unknown";
			switch (nxType)
			{
				case NxDataTypes.nxtBoolean:
					Result = "Boolean";
					break;
				case NxDataTypes.nxtChar:
					Result = "AnsiString";
					break;
				case NxDataTypes.nxtWideChar:
					Result = "String";
					break;
				case NxDataTypes.nxtByte:
					Result = "Bytes";
					break;
				case NxDataTypes.nxtWord16:
					Result = "Int16";
					break;
				case NxDataTypes.nxtWord32:
					Result = "Int32";
					break;
				case NxDataTypes.nxtInt8:
					Result = "Int16";
					break;
				case NxDataTypes.nxtInt16:
					Result = "Int16";
					break;
				case NxDataTypes.nxtInt32:
					Result = "Int32";
					break;
				case NxDataTypes.nxtInt64:
					Result = "Int64";
					break;
				case NxDataTypes.nxtAutoInc:
					// "Word32" and "AnsiString" (for nxtChar) have no case in
					// NxDataTypeFromBDPString, so feeding these results back into it throws.
					Result = "Word32";
					break;
				case NxDataTypes.nxtSingle:
					Result = "Double";
					break;
				case NxDataTypes.nxtDouble:
					Result = "Double";
					break;
				// Throws rather than returning a name, matching SQLType,
				// SystemTypeFromNxTypeString and MapNxType, which all reject nxtExtended.
				case NxDataTypes.nxtExtended:
					throw new Exception("ZenlaRio data type 'Extended' is not supported");
				case NxDataTypes.nxtCurrency:
					Result = "Decimal";
					break;
				case NxDataTypes.nxtDate:
					Result = "Date";
					break;
				case NxDataTypes.nxtTime:
					Result = "Time";
					break;
				case NxDataTypes.nxtDateTime:
					Result = "DateTime";
					break;
				case NxDataTypes.nxtInterval:
					Result = "Double";
					break;
				case NxDataTypes.nxtBlob:
					Result = "Blob";
					break;
				case NxDataTypes.nxtBlobWideMemo:
					Result = "Blob";
					break;
				case NxDataTypes.nxtBlobMemo:
					Result = "Blob";
					break;
				case NxDataTypes.nxtBlobGraphic:
					Result = "Blob";
					break;
				case NxDataTypes.nxtByteArray:
					Result = "Bytes";
					break;
				case NxDataTypes.nxtShortString:
					Result = "String";
					break;
				case NxDataTypes.nxtNullString:
					Result = "String";
					break;
				case NxDataTypes.nxtGUID:
					Result = "Guid";
					break;
				case NxDataTypes.nxtWideString:
				case NxDataTypes.nxtNullStringFixed:
				case NxDataTypes.nxtWideStringFixed:
					Result = "String";
					break;
				case NxDataTypes.nxtRecRev:
					Result = "Int32";
					break;
				case NxDataTypes.nxtBCD:
					Result = "Decimal";
					break;
				default:
					throw new Exception("Type not recognized: " + nxType.ToString());
			}
			return Result;
		}

		/// <summary>
		/// Matching is exact and case-sensitive; any other string, including a null, reaches the
		/// default branch and throws, so nxtUnknown is never actually returned.
		/// </summary>
		public static NxDataTypes NxDataTypeFromBDPString(string BDPTypeString)
		{
			NxDataTypes Result = NxDataTypes.nxtUnknown;

			switch (BDPTypeString)
			{
				case "Boolean":
					Result = NxDataTypes.nxtBoolean;
					break;
				case "Guid":
					Result = NxDataTypes.nxtGUID;
					break;
				// Every "String" becomes the variable-length narrow type, so wide and fixed-length
				// variants cannot be recovered from the name alone.
				case "String":
					Result = NxDataTypes.nxtNullString;
					break;
				case "Int16":
					Result = NxDataTypes.nxtInt16;
					break;
				case "Int32":
					Result = NxDataTypes.nxtInt32;
					break;
				case "Int64":
					Result = NxDataTypes.nxtInt64;
					break;
				case "Double":
					Result = NxDataTypes.nxtDouble;
					break;
				case "Decimal":
					Result = NxDataTypes.nxtBCD;
					break;
				case "Date":
					Result = NxDataTypes.nxtDate;
					break;
				case "Time":
					Result = NxDataTypes.nxtTime;
					break;
				case "DateTime":
					Result = NxDataTypes.nxtDateTime;
					break;
				case "Blob":
					Result = NxDataTypes.nxtBlob;
					break;
				case "Bytes":
					Result = NxDataTypes.nxtByteArray;
					break;
				default:
					throw new Exception("Type not recognized: " + BDPTypeString);
			}

			return Result;
		}



		/// <summary>
		/// Returns the SQL column type keyword for an Nx type. nxtInterval yields an empty string,
		/// which SQLInfo uses to report that the type has no SQL form.
		/// </summary>
		public static string SQLType(NxDataTypes enmNxType)
		{
			switch (enmNxType)
			{
				case NxDataTypes.nxtBoolean:
					return("BOOLEAN");
				case NxDataTypes.nxtChar:
					return("SINGLECHAR");
				case NxDataTypes.nxtWideChar:
					return("NSINGLECHAR");
				case NxDataTypes.nxtByte:
					return("BYTE");
				case NxDataTypes.nxtWord16:
					return("WORD");
				case NxDataTypes.nxtWord32:
					return("DWORD");
				case NxDataTypes.nxtInt8:
					return("SHORTINT");
				case NxDataTypes.nxtInt16:
					return("SMALLINT");
				case NxDataTypes.nxtInt32:
					return("INTEGER");
				case NxDataTypes.nxtInt64:
					return("BIGINT");
				case NxDataTypes.nxtAutoInc:
					return("AUTOINC");
				case NxDataTypes.nxtSingle:
					return("FLOAT");
				case NxDataTypes.nxtDouble:
					return("DOUBLE PRECISION");
				case NxDataTypes.nxtExtended:
					throw new Exception("ZenlaRio data type 'Extended' is not supported");
				case NxDataTypes.nxtCurrency:
					return("MONEY");
				case NxDataTypes.nxtDate:
					return("DATE");
				case NxDataTypes.nxtTime:
					return("TIME");
				case NxDataTypes.nxtDateTime:
					return("TIMESTAMP");
				case NxDataTypes.nxtInterval:
					return("");
				case NxDataTypes.nxtBlob:
					return("BINARY LARGE OBJECT");
				case NxDataTypes.nxtBlobMemo:
					return("CHARACTER LARGE OBJECT");
				case NxDataTypes.nxtBlobGraphic:
					return("IMAGE");
				case NxDataTypes.nxtBlobWideMemo:
					return("NATIONAL CHARACTER LARGE OBJECT");
				case NxDataTypes.nxtByteArray:
					return("BYTEARRAY");
				case NxDataTypes.nxtShortString:
					return("SHORTSTRING");
				case NxDataTypes.nxtNullString:
					return("CHARACTER VARYING");
				case NxDataTypes.nxtWideString:
					return("NATIONAL CHARACTER VARYING");
				case NxDataTypes.nxtRecRev:
					return("RECREV");
				case NxDataTypes.nxtGUID:
					return("GUID");
				case NxDataTypes.nxtBCD:
					return("DECIMAL");
				case NxDataTypes.nxtNullStringFixed:
					return("CHARACTER");
				case NxDataTypes.nxtWideStringFixed:
					return("NATIONAL CHARACTER");
				// Any value not listed, such as nxtUnknown, throws NotSupportedException rather
				// than the plain Exception used by the other mappers.
				default:
					throw(new NotSupportedException("Data type " + enmNxType.ToString() + "not supported in SQL"));
			}
		}

		/// <summary>
		/// Maps an ADO.NET parameter type to an Nx storage type. Ansi and Unicode variable strings
		/// both become nxtNullString, while fixed-length strings keep their width difference.
		/// Object, VarNumeric and Binary all become nxtBlob.
		/// </summary>
		public static NxDataTypes DbTypeToNxType(DbType enmType)
		{
			switch(enmType)
			{
				case DbType.StringFixedLength:
					return NxDataTypes.nxtWideStringFixed;
				case DbType.AnsiStringFixedLength:
					return NxDataTypes.nxtNullStringFixed;
				case DbType.AnsiString  :
				case DbType.String :
					return NxDataTypes.nxtNullString ;
				case DbType.Object			:
				case DbType.VarNumeric  :
				case DbType.Binary		:
					return NxDataTypes.nxtBlob ;
				case DbType.Decimal		:
					return NxDataTypes.nxtBCD;
				case DbType.Double		:
					return NxDataTypes.nxtDouble ;
				case DbType.Single		:
					return NxDataTypes.nxtSingle ;
				case DbType.Currency:
					return NxDataTypes.nxtCurrency;
				case DbType.Byte			:
					return NxDataTypes.nxtByte  ;
				case DbType.Int16		:
					return NxDataTypes.nxtInt16 ;
				case DbType.Int32		:
					return NxDataTypes.nxtInt32 ;
				case DbType.Int64		:
					return NxDataTypes.nxtInt64 ;
				case DbType.SByte		:
					return NxDataTypes.nxtInt8  ;
				case DbType.UInt16		:
					return NxDataTypes.nxtWord16  ;
				case DbType.UInt32		:
					return NxDataTypes.nxtWord32 ;
				// The unsigned 64-bit type is mapped onto the signed 64-bit type, so values above
				// Int64.MaxValue have no matching range.
				case DbType.UInt64		:
					return NxDataTypes.nxtInt64 ;
				case DbType.Date			:
					return NxDataTypes.nxtDate  ;
				case DbType.DateTime		:
					return NxDataTypes.nxtDateTime  ;
				case DbType.Time		:
					return NxDataTypes.nxtTime ;
				case DbType.Boolean		:
					return NxDataTypes.nxtBoolean ;
				case DbType.Guid		:
					return NxDataTypes.nxtGUID;
				// DbType members not listed (for example Xml, DateTime2, DateTimeOffset) throw.
				default:
					throw new Exception("Error in DbTypeToNxType:" + enmType.ToString() + " not found");
			}
		}

		/// <summary>
		/// Maps DbType to the NxBdeDataTypes set, which is coarser. All four string kinds collapse
		/// to ftString, and Double and Single both become ftFloat.
		/// </summary>
		public static NxBdeDataTypes DbTypeToBDEType(DbType enmType)
		{
			switch(enmType)
			{
				case DbType.AnsiString:
				case DbType.AnsiStringFixedLength:
					return NxBdeDataTypes.ftString  ;
				case DbType.String:
				case DbType.StringFixedLength:
					return NxBdeDataTypes.ftString ;
				case DbType.Object			:
				case DbType.VarNumeric      :
				case DbType.Binary			:
					return NxBdeDataTypes.ftBlob ;
				case DbType.Decimal	:
					return NxBdeDataTypes.ftBCD;
				case DbType.Double	:
					return NxBdeDataTypes.ftFloat ;
				case DbType.Single	:
					return NxBdeDataTypes.ftFloat ;
				case DbType.Currency:
					return NxBdeDataTypes.ftCurrency;
				// Types are widened so the target can hold the source range: 8-bit goes to
				// ftSmallint, 16-bit to ftInteger, and UInt32 to ftBIGINT. Int32 stays ftInteger.
				case DbType.Byte			:
					return NxBdeDataTypes.ftSmallint  ;
				case DbType.Int16		:
					return NxBdeDataTypes.ftInteger ;
				case DbType.Int32		:
					return NxBdeDataTypes.ftInteger ;
				case DbType.Int64		:
					return NxBdeDataTypes.ftBIGINT ;
				case DbType.SByte		:
					return NxBdeDataTypes.ftSmallint  ;
				case DbType.UInt16		:
					return NxBdeDataTypes.ftInteger  ;
				case DbType.UInt32		:
					return NxBdeDataTypes.ftBIGINT  ;
				case DbType.UInt64		:
					return NxBdeDataTypes.ftBIGINT  ;
				case DbType.Date			:
					return NxBdeDataTypes.ftDate  ;
				case DbType.DateTime		:
					return NxBdeDataTypes.ftDateTime  ;
				case DbType.Time		:
					return NxBdeDataTypes.ftTime  ;
				case DbType.Boolean		:
					return NxBdeDataTypes.ftBoolean   ;
				case DbType.Guid		:
					return NxBdeDataTypes.ftGuid;
				default:
					throw new Exception("Error in DbTypeToNxType:" + enmType.ToString() + " not found");
			}
		}

		/// <summary>
		/// Takes an enum member name as text (for example NxDataTypes.nxtBCD.ToString(), which is
		/// "nxtBCD") and returns the CLR type values of that kind are held in. Matching is
		/// case-sensitive, and unknown names throw.
		/// </summary>
		public static Type SystemTypeFromNxTypeString(string enmNxType)
		{
			switch(enmNxType)
			{
				case "nxtBoolean":
					return typeof(Boolean);
				case "nxtChar":
					return typeof(String);
				case "nxtWideChar":
					return typeof(String);
				case "nxtByte":
					return typeof(Byte);
				case "nxtWord16":
					return typeof(UInt16);
				case "nxtWord32":
					return typeof(UInt32);
				case "nxtInt8":
					return typeof(SByte);
				case "nxtInt16":
					return typeof(Int16);
				case "nxtInt32":
					return typeof(Int32);
				case "nxtInt64":
					return typeof(Int64);
				case "nxtAutoInc":
					return typeof(UInt32);
				case "nxtSingle":
					return typeof(Single);
				case "nxtDouble":
					return typeof(Double);
				case "nxtExtended":
					throw (new Exception("ZenlaRio data type 'Extended' is not supported"));
				case "nxtCurrency":
					return typeof(decimal);
				case "nxtDate":
				case "nxtTime":
				case "nxtDateTime":
					return typeof(DateTime);
				case "nxtInterval":
					return typeof(Double);
				case "nxtBlob":
					return typeof(Byte[]);
				case "nxtBlobMemo":
					return typeof(String);
				case "nxtBlobWideMemo":
					return typeof(String);
				case "nxtBlobGraphic":
					return typeof(Byte[]);
				case "nxtByteArray":
					return typeof(Byte[]);
				case "nxtShortString":
					return typeof(String);
				case "nxtNullString":
				case "nxtNullStringFixed":
				case "nxtWideStringFixed":
				case "nxtWideString":
					return typeof(String);
				case "nxtRecRev":
					return typeof(UInt32);
				case "nxtBCD":
					return typeof(decimal);
				case "nxtGUID":
					return typeof(Guid);
				default:
					throw (new Exception("Type not recognized: " + enmNxType.ToString()));
			}
		}

		/// <summary>
		/// Returns the DbType and sets the CLR type for an Nx type in one call. The CLR types agree
		/// with SystemTypeFromNxTypeString for every listed type. ALength is not read. When the
		/// method throws, aNetType is left unassigned.
		/// </summary>
		public static DbType MapNxType(NxDataTypes enmNxType, int ALength, out Type aNetType)
		{
			switch(enmNxType)
			{
				case NxDataTypes.nxtBoolean:
					aNetType = typeof(Boolean);
					return DbType.Boolean;
				case NxDataTypes.nxtChar:
					aNetType = typeof(String);
					return DbType.AnsiString;
				case NxDataTypes.nxtWideChar:
					aNetType = typeof(String);
					return DbType.String;
				case NxDataTypes.nxtByte:
					aNetType = typeof(Byte);
					return DbType.Byte;
				case NxDataTypes.nxtWord16:
					aNetType = typeof(UInt16);
					return DbType.UInt16;
				case NxDataTypes.nxtWord32:
					aNetType = typeof(UInt32);
					return DbType.UInt32;
				case NxDataTypes.nxtInt8:
					aNetType = typeof(SByte);
					return DbType.SByte;
				case NxDataTypes.nxtInt16:
					aNetType = typeof(Int16);
					return DbType.Int16;
				case NxDataTypes.nxtInt32:
					aNetType = typeof(Int32);
					return DbType.Int32;
				case NxDataTypes.nxtInt64:
					aNetType = typeof(Int64);
					return DbType.Int64;
				case NxDataTypes.nxtAutoInc:
					aNetType = typeof(UInt32);
					return DbType.UInt32; // No direct equivalent
				case NxDataTypes.nxtSingle:
					aNetType = typeof(Single);
					return DbType.Single;
				case NxDataTypes.nxtDouble:
					aNetType = typeof(Double);
					return DbType.Double;
				case NxDataTypes.nxtExtended:
					throw (new Exception("ZenlaRio data type 'Extended' is not supported"));
				case NxDataTypes.nxtCurrency:
					aNetType = typeof(decimal);
					return DbType.Currency;
				case NxDataTypes.nxtDate:
					aNetType = typeof(DateTime);
					return DbType.Date;
				case NxDataTypes.nxtTime:
					aNetType = typeof(DateTime);
					return DbType.Time;
				case NxDataTypes.nxtDateTime:
					aNetType = typeof(DateTime);
					return DbType.DateTime;
				case NxDataTypes.nxtInterval:
					aNetType = typeof(Double);
					return DbType.Double;  // No direct equivalent
				case NxDataTypes.nxtBlob:
					aNetType = typeof(Byte[]);
					return DbType.Binary;
				// Memo blobs map to string DbTypes, not Binary, although IsBlob reports them as
				// blobs; only nxtBlob, nxtBlobGraphic and nxtByteArray map to Binary.
				case NxDataTypes.nxtBlobMemo:
					aNetType = typeof(String);
					return DbType.AnsiString;
				case NxDataTypes.nxtBlobWideMemo:
					aNetType = typeof(String);
					return DbType.String;
				case NxDataTypes.nxtBlobGraphic:
					aNetType = typeof(Byte[]);
					return DbType.Binary;
				case NxDataTypes.nxtByteArray:
					aNetType = typeof(Byte[]);
					return DbType.Binary;
				case NxDataTypes.nxtShortString:
					aNetType = typeof(String);
					return DbType.AnsiString;
				case NxDataTypes.nxtNullString:
					aNetType = typeof(String);
					return DbType.AnsiString;
				case NxDataTypes.nxtNullStringFixed:
					aNetType = typeof(String);
					return DbType.AnsiStringFixedLength;
				case NxDataTypes.nxtWideStringFixed:
					aNetType = typeof(String);
					return DbType.StringFixedLength;
				case NxDataTypes.nxtWideString:
					aNetType = typeof(String);
					return DbType.String;
				case NxDataTypes.nxtRecRev:
					aNetType = typeof(UInt32);
					return DbType.UInt32;
				case NxDataTypes.nxtBCD:
					aNetType = typeof(decimal);
					return DbType.Decimal;
				case NxDataTypes.nxtGUID:
					aNetType = typeof(Guid);
					return DbType.Guid;
				default:
					throw (new Exception("Type not recognized: " + enmNxType.ToString()));
			}
		}
        
        /// <summary>
        /// Picks a DbType from the exact runtime type of objValue and delegates to the DbType
        /// overload. Callers must pass a non-null value, since GetType is called on it;
        /// ConvertDotNetNull is the path for nulls. Matching uses type equality, so subclasses and
        /// enums do not match any branch.
        /// </summary>
        public static ConversionResult ConvertDotNetValue(object objValue, CultureInfo objNxCulture, bool blnUnicode)
            {
            
            // A boxed Nullable<T> arrives here as its underlying type, so it is matched the same
            // way as a plain value.
            Type Info = objValue.GetType();
            
            if (Info.Equals(typeof(Boolean)))
                return ConvertDotNetValue(objValue, DbType.Boolean, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(Byte)))
                return ConvertDotNetValue(objValue, DbType.Byte, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(Int16)))
                return ConvertDotNetValue(objValue, DbType.Int16, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(Int32)))
                return ConvertDotNetValue(objValue, DbType.Int32, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(Int64)))
                return ConvertDotNetValue(objValue, DbType.Int64, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(UInt16)))
                return ConvertDotNetValue(objValue, DbType.UInt16, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(UInt32)))
                return ConvertDotNetValue(objValue, DbType.UInt32, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(UInt64)))
                return ConvertDotNetValue(objValue, DbType.UInt64, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(Double)))
                return ConvertDotNetValue(objValue, DbType.Double, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(Single)))
                return ConvertDotNetValue(objValue, DbType.Single, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(Decimal)))
                return ConvertDotNetValue(objValue, DbType.Decimal, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(String)))
                return ConvertDotNetValue(objValue, DbType.String, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(DateTime)))
                return ConvertDotNetValue(objValue, DbType.DateTime, objNxCulture, blnUnicode);
            if (Info.Equals(typeof(TimeSpan)))
                return ConvertDotNetValue(objValue, DbType.Time, objNxCulture, blnUnicode);
            // Guid has no branch in this list, unlike ObjectDbType's mapper, so a Guid falls
            // through to the text fallback below.
            if (Info.Equals(typeof(byte[])))
                return ConvertDotNetValue(objValue, DbType.Binary, objNxCulture, blnUnicode);
            // Any unmatched type is written as Encoding.Default bytes of its ToString text, with
            // no escaping. For example, an enum value is written as its member name.
            ConversionResult Result = new ConversionResult();
            Result.Value = Encoding.Default.GetBytes(objValue.ToString());
            Result.Length = Result.Value.Length;
            return Result;    
            }

        /// <summary>
        /// Uses the same exact-type checks as the dispatcher above, but an unmatched type throws
        /// instead of falling back to text. A null objValue fails at GetType.
        /// </summary>
        public static DbType ObjectDbType(Object objValue)
            {
            // can not manufacture a gud this way
            Type Info = objValue.GetType();
            
            if (Info.Equals(typeof(Boolean)))
                return DbType.Boolean;
            if (Info.Equals(typeof(Byte)))
                return DbType.Byte;
            if (Info.Equals(typeof(Int16)))
                return DbType.Int16;
            if (Info.Equals(typeof(Int32)))
                return DbType.Int32;
            if (Info.Equals(typeof(Int64)))
                return DbType.Int64;
            if (Info.Equals(typeof(UInt16)))
                return DbType.UInt16;
            if (Info.Equals(typeof(UInt32)))
                return DbType.UInt32;
            if (Info.Equals(typeof(UInt64)))
                return DbType.UInt64;
            if (Info.Equals(typeof(Double)))
                return DbType.Double;
            if (Info.Equals(typeof(Single)))
                return DbType.Single;
            if (Info.Equals(typeof(Decimal)))
                return DbType.Decimal;
            if (Info.Equals(typeof(String)))
                return DbType.String;
            if (Info.Equals(typeof(DateTime)))
                return DbType.DateTime;
            if (Info.Equals(typeof(TimeSpan)))
                return DbType.Time;
            if (Info.Equals(typeof(byte[])))
                return DbType.Binary;
            // Enums, Guid, char and any other type not listed end here.
            throw new Exception("unhandled systemtype" + Info.ToString());
            }
        
        /// <summary>
        /// Parses text coming from the database into a .NET value for the given DbType. The exact
        /// text "(null)" stands for DBNull. Decimal and floating-point numbers and dates are parsed
        /// with objCulture; integers and booleans with the current thread culture.
        /// </summary>
        public static object ConvertNXValue(string strValue, DbType enmType, CultureInfo objCulture)
            {
            // Every parse failure is wrapped with the type and the raw text, so callers get one
            // exception type whose InnerException holds the FormatException or OverflowException.
            try
                {
                // The comparison is ordinal and case-sensitive, so "(NULL)" or "null" is returned
                // as text or fails to parse, depending on the type.
                if (strValue == "(null)")
                    {return System.DBNull.Value;}
                // A null strValue is not treated as DBNull: the string types return null, and the
                // numeric and boolean Convert overloads for strings return their default value (0
                // or false).
                switch (enmType)
                    {
                    case DbType.AnsiStringFixedLength:
                    case DbType.StringFixedLength:
                        return strValue;
                    case DbType.AnsiString  :
                    case DbType.Object			:
                    case DbType.String :
                    case DbType.VarNumeric  :
                        return strValue;
                    case DbType.Decimal		:
                        // Parsing with the same culture that ConvertDotNetValue formats with lets
                        // the text round-trip; a culture whose decimal separator is a comma reads
                        // "1,5" as 1.5.
                        return Convert.ToDecimal(strValue, objCulture);
                    case DbType.Double		:
                        return Convert.ToDouble(strValue, objCulture);
                    case DbType.Single		:
                        return Convert.ToSingle(strValue, objCulture);
                    case DbType.Currency:
                        return Convert.ToDecimal(strValue, objCulture);
                    case DbType.Byte			:
                        return Convert.ToByte(strValue);
                    case DbType.Int16		:
                        return Convert.ToInt16(strValue);
                    case DbType.Int32		:
                        return Convert.ToInt32(strValue);
                    case DbType.Int64		:
                        return Convert.ToInt64(strValue);
                    case DbType.SByte		:
                        return Convert.ToSByte(strValue);
                    case DbType.UInt16		:
                        return Convert.ToUInt16(strValue);
                    case DbType.UInt32		:
                        return Convert.ToUInt32(strValue);
                    case DbType.UInt64		:
                        return Convert.ToUInt64(strValue);
                    case DbType.Date			:
                        return Convert.ToDateTime(strValue, objCulture);
                    case DbType.DateTime		:
                        return Convert.ToDateTime(strValue, objCulture);
                    case DbType.Time		:
                        // Time text also comes back as a DateTime, not a TimeSpan, so callers that
                        // sent a TimeSpan get a different type back.
                        return Convert.ToDateTime(strValue, objCulture);
                    case DbType.Boolean		:
                        return Convert.ToBoolean(strValue);
                    // Guid values are returned as the unparsed string, not as a System.Guid.
                    case DbType.Guid:
                        return strValue;
                    default:
                        return strValue;
                    }
                }
            catch (Exception E)
                {
                throw new Exception("Error in conversion from .Net to Nx data type.\nData Type: " + enmType.ToString() + "\nValue as String: \"" + strValue + StringEscape, E);
                }
            }
        
        /// <summary>
        /// Formats objValue as text for the given DbType and encodes it. String kinds use UTF-16
        /// (Encoding.Unicode), and everything else uses Encoding.Default. Length is always the byte
        /// count of Value, not the character count. Any exception inside is wrapped with the type
        /// and the value's text.
        /// </summary>
        public static ConversionResult ConvertDotNetValue(object objValue, DbType enmType, CultureInfo objNxCulture, bool blnUnicode)
            {
            // return conversion struct
            // include strings
            ConversionResult ReturnValue = new ConversionResult();
            try
                {
                switch (enmType)
                    {
                    // Only trailing spaces are trimmed, so "ab  " becomes two bytes "ab"; leading
                    // spaces and trailing tabs stay.
                    case DbType.AnsiStringFixedLength :
                        ReturnValue.Value = Encoding.Default.GetBytes(nxEscape(objValue.ToString()).TrimEnd(new char[] {' '}));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.AnsiString  :
                    case DbType.VarNumeric        :
                        ReturnValue.Value = Encoding.Default.GetBytes(nxEscape(objValue.ToString()));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.StringFixedLength :
                        // Same trimming as the Ansi fixed case but in UTF-16, so "ab  " yields 4
                        // bytes and Length 4.
                        ReturnValue.Value = Encoding.Unicode.GetBytes(nxEscape(objValue.ToString()).TrimEnd(new char[] {' '}));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    
                    // UTF-16 uses two bytes per code unit: "abc" gives 6 bytes and Length 6.
                    case DbType.Object			:
                    case DbType.String :
                        ReturnValue.Value = Encoding.Unicode.GetBytes(nxEscape(objValue.ToString()));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    // Returns the caller's array itself, not a copy, so later changes to it show
                    // through. A non-byte[] value fails the cast and is reported through the catch
                    // below.
                    case DbType.Binary :
                        ConversionResult BLOBResult = new ConversionResult();
                        BLOBResult.Value = (byte[])objValue;
                        BLOBResult.Length = BLOBResult.Value.Length;
                        return BLOBResult;
                    // Uses the culture's decimal separator, so a comma culture writes 1.5m as
                    // "1,5"; ConvertNXValue must be given the same culture to read it back.
                    case DbType.Decimal	:
                    case DbType.Currency	:
                        ReturnValue.Value = Encoding.Default.GetBytes(Convert.ToDecimal(objValue).ToString(objNxCulture));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.Double		:
                    case DbType.Single	:
                        double TempDouble = Convert.ToDouble(objValue);
                        // "G17" gives enough digits for a double to round-trip, so 0.1 is written
                        // as 0.10000000000000001. Single is widened to double first and gets the
                        // same treatment.
                        string strValue = TempDouble.ToString("G17", objNxCulture);
                        // A Single such as 0.1f widens to its exact binary value, so it is written
                        // as 0.10000000149011612 rather than 0.1.
                        ReturnValue.Value = Encoding.Default.GetBytes(strValue);
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.Byte			:
                    case DbType.Int16		:
                    case DbType.Int32		:
                    case DbType.Int64		:
                        // All signed widths and Byte share the Int64 path. A fractional input is
                        // rounded to even by Convert.ToInt64, so 2.5 passed as Int32 is written as
                        // "2".
                        ReturnValue.Value = Encoding.Default.GetBytes(Convert.ToInt64(objValue).ToString(objNxCulture));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.SByte		:
                        // SByte is kept apart so out-of-range inputs (outside -128..127) raise
                        // OverflowException instead of being accepted through the Int64 path.
                        ReturnValue.Value = Encoding.Default.GetBytes(Convert.ToSByte(objValue).ToString(objNxCulture));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.UInt16		:
                    case DbType.UInt32		:
                    case DbType.UInt64		:
                        // Unsigned values go through UInt64 so the full UInt64 range formats; a
                        // negative input raises OverflowException, which is wrapped below.
                        ReturnValue.Value = Encoding.Default.GetBytes(Convert.ToUInt64(objValue).ToString(objNxCulture));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.Date			:
                        // Builds a SQL literal of the form DATE 'Y-MM-DD', with month and day
                        // zero-padded but the year not padded, so year 1 gives DATE '1-01-01'.
                        System.DateTime DateValue = Convert.ToDateTime(objValue, objNxCulture);
                        ReturnValue.Value = Encoding.Default.GetBytes("DATE " + StringEscape + DateValue.Year.ToString() + '-' + DateValue.Month.ToString("00") + '-' + DateValue.Day.ToString("00") + StringEscape);
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.DateTime			:
                        System.DateTime DateTimeValue = Convert.ToDateTime(objValue, objNxCulture);
                        // The literal keeps milliseconds to three digits; ticks below a
                        // millisecond are dropped, not rounded.
                        ReturnValue.Value = Encoding.Default.GetBytes("TIMESTAMP " + StringEscape + DateTimeValue.Year.ToString() + '-' + DateTimeValue.Month.ToString("00") + '-' + DateTimeValue.Day.ToString("00") + " " + DateTimeValue.Hour.ToString("00") + ":" + DateTimeValue.Minute.ToString("00") + ":" + DateTimeValue.Second.ToString("00") + '.' + DateTimeValue.Millisecond.ToString("000") + StringEscape);
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.Time			:
                        // A TimeSpan counts from DateTime.MinValue.
                        System.DateTime TimeValue = objValue is TimeSpan ? DateTime.MinValue + (TimeSpan)objValue : Convert.ToDateTime(objValue, objNxCulture);
                        // A TimeSpan of 1:30 gives TIMESTAMP '1-01-01 01:30:00.000'. Spans of a
                        // day or more move the date part, and a negative span throws when added to
                        // MinValue. A DateTime input keeps its own date.
                        ReturnValue.Value = Encoding.Default.GetBytes("TIMESTAMP " + StringEscape + TimeValue.Year.ToString() + '-' + TimeValue.Month.ToString("00") + '-' + TimeValue.Day.ToString("00") + " " + TimeValue.Hour.ToString("00") + ":" + TimeValue.Minute.ToString("00") + ":" + TimeValue.Second.ToString("00") + '.' + TimeValue.Millisecond.ToString("000") + StringEscape);
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.Boolean			:
                        // Booleans are written as "True" or "False", which Convert.ToBoolean in
                        // ConvertNXValue accepts on the way back.
                        ReturnValue.Value = Encoding.Default.GetBytes(Convert.ToString(objValue, objNxCulture));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    case DbType.Guid:
                        // The default Guid text is 36 characters with hyphens; a string holding a
                        // GUID fails the cast and is wrapped below.
                        ReturnValue.Value = Encoding.Default.GetBytes(((Guid)objValue).ToString());
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    default :
                        // Remaining DbTypes (for example Xml or DateTimeOffset) are sent as
                        // unescaped ToString text.
                        ReturnValue.Value = Encoding.Default.GetBytes(nxEscape(objValue.ToString()));
                        ReturnValue.Length = ReturnValue.Value.Length;
                        break;
                    }
                return ReturnValue;
                }
            catch (Exception E)
                {
                // The outer exception keeps the original as InnerException, so the specific
                // failure (invalid cast, overflow, format) stays reachable.
                throw new Exception("Error in conversion from .Net to Nx data type.\nData Type: " + enmType.ToString() + "\nValue as String: \"" + objValue.ToString() + StringEscape, E);
                }
            }
        
        /// <summary>
        /// A null result has a null Value and Length 0. This differs from EscapeNxBlob on an empty
        /// array, which produces the four bytes of "NULL".
        /// </summary>
        public static ConversionResult ConvertDotNetNull()
            {
            ConversionResult ReturnValue;
            ReturnValue.Value = null;
            ReturnValue.Length = 0;
            return ReturnValue;
            }

        /// <summary>
        /// Returns the input unchanged; every string path in ConvertDotNetValue calls it, so
        /// changing it affects all of them.
        /// </summary>
        public static String nxEscape(String ToEscape)
            {
            return ToEscape;
            }

        /// <summary>
        /// Expects bare pairs of hex digits in either case, with no brackets and an even length.
        /// "0AFF" gives bytes 0x0A, 0xFF with Length 2. An odd length makes the last Substring
        /// throw, and a non-hex character throws FormatException.
        /// </summary>
        public static ConversionResult UnEscapeNxBlob(string aString)
            {
            byte[] Result = new byte[aString.Length / 2];
            int i = 0;
            // Each pass consumes two characters and writes one byte, so the output holds exactly
            // Length/2 bytes.
            for (int j = 0; j < aString.Length; j += 2)
                {
                string strTestVal = aString.Substring(j, 2);
                Result[i++] = Convert.ToByte(strTestVal, 16);
                }
            ConversionResult ReturnValue;
            ReturnValue.Value = Result;
            // After the loop i equals the array length, so Length and Value.Length agree.
            ReturnValue.Length = i;
            return ReturnValue;
            }
        
        /// <summary>
        /// Writes a byte array as '[' followed by two lowercase hex digits per byte and then ']'.
        /// For example, 0x0A, 0xFF becomes "[0aff]", which is 6 bytes, or 2*2+2.
        /// </summary>
        public static ConversionResult EscapeNxBlob(byte[] bteToEscape)
            {
            ConversionResult ReturnValue = new ConversionResult();
            
            // An empty array becomes the text NULL, not "[]", so the receiver sees a null rather
            // than a zero-length value.
            if (bteToEscape.Length == 0)
                {
                ReturnValue.Value = Encoding.Default.GetBytes("NULL");
                ReturnValue.Length = ReturnValue.Value.Length;
                return ReturnValue;
                }
                
            // Two hex characters per byte plus the two bracket bytes; i starts at 1 because index
            // 0 holds the opening bracket.
            byte[] Result = new byte[bteToEscape.Length * 2 + 2];
            int i = 1;
            Result[0] = Convert.ToByte('[');
            for (int j = 0; j < bteToEscape.Length; j++)
                {
                // Convert.ToString with base 16 gives lowercase digits without padding, so 0x0A is
                // "a" and needs the leading zero added below to keep two characters per byte.
                string strTestVal = Convert.ToString(bteToEscape[j], 16);
                if (strTestVal.Length < 2)
                    {
                    strTestVal = "0" + strTestVal;
                    }
                byte[] btTestVal = Encoding.Default.GetBytes(strTestVal);
                Result[i++] = btTestVal[0];
                Result[i++] = btTestVal[1];
                }
            // After the closing bracket, i equals the array size, so Length covers the whole
            // buffer.
            Result[i++] = Convert.ToByte(']');
            ReturnValue.Value = Result;
            ReturnValue.Length = i;
            return ReturnValue;
            }

	}

	
}

/*
 * Unit tests run by xUnit fix the behaviour of several provider helpers. NxTypeConverter is
 * checked in both directions: between server types, DbType and .NET types, and between values and
 * server text. NxDbConnectionStringBuilder is checked for its defaults, parsing and comma text,
 * NxDataset for how it picks a single base table out of SQL, and the string-list, hex and
 * extended-number tools for their output. Each test builds its input directly and asserts exact
 * results, so a change in formatting, case or defaults fails here. No test reaches a server; the
 * dataset tests feed hand-built byte buffers.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using Xunit;
using ZenlaRio.ADOProvider;
using ZenlaRio.Tools;

namespace ZenlaRio.Tests
{
	public class NxTypeConverterTests
	{
		[Fact]
		public void TypeMappingsAgreeAndRejectWhatTheyDoNotKnow()
		{
			Type t;
			// MapNxType answers with a DbType and hands the matching .NET type back through t,
			// which each following Equal checks.
			Assert.Equal(DbType.AnsiString, NxTypeConverter.MapNxType(NxDataTypes.nxtNullString, 10, out t));
			Assert.Equal(typeof(string), t);
			Assert.Equal(DbType.Binary, NxTypeConverter.MapNxType(NxDataTypes.nxtBlob, 0, out t));
			Assert.Equal(typeof(byte[]), t);
			Assert.Equal("CHARACTER VARYING", NxTypeConverter.SQLType(NxDataTypes.nxtNullString));
			Assert.Equal("BINARY LARGE OBJECT", NxTypeConverter.SQLType(NxDataTypes.nxtBlob));
			// The round trip does not come back to nxtInt8, whose BDP name reads back as nxtInt16,
			// and nxtNullStringFixed shares the plain "String" name, so a BDP name does not
			// identify every server type.
			Assert.Equal(NxDataTypes.nxtInt16, NxTypeConverter.NxDataTypeFromBDPString(NxTypeConverter.BDPTypeString(NxDataTypes.nxtInt8)));
			Assert.Equal("String", NxTypeConverter.BDPTypeString(NxDataTypes.nxtNullStringFixed));
			Assert.Equal(NxDataTypes.nxtGUID, NxTypeConverter.DbTypeToNxType(DbType.Guid));
			Assert.Equal(NxDataTypes.nxtBlob, NxTypeConverter.DbTypeToNxType(DbType.Binary));
			Assert.Equal(NxDataTypes.nxtCurrency, NxTypeConverter.DbTypeToNxType(DbType.Currency));
			// Int64 and UInt32 both land on ftBIGINT.
			Assert.Equal(NxBdeDataTypes.ftBIGINT, NxTypeConverter.DbTypeToBDEType(DbType.Int64));
			Assert.Equal(NxBdeDataTypes.ftBIGINT, NxTypeConverter.DbTypeToBDEType(DbType.UInt32));
			Assert.Equal(typeof(decimal), NxTypeConverter.SystemTypeFromNxTypeString("nxtBCD"));
			// Unknown input fails in different ways: a plain Exception for an unknown BDP name and
			// for mapping nxtExtended, but NotSupportedException for the SQL name of nxtUnknown,
			// so a caller catching one of these types misses the other.
			Assert.Throws<Exception>(() => NxTypeConverter.NxDataTypeFromBDPString("Word32"));
			Assert.Throws<NotSupportedException>(() => NxTypeConverter.SQLType(NxDataTypes.nxtUnknown));
			Assert.Throws<Exception>(() => NxTypeConverter.MapNxType(NxDataTypes.nxtExtended, 10, out t));

			string sql; int p, s; bool np, ns, searchable;
			// SQLInfo's bool says whether a type has SQL information at all: for nxtBCD it is true
			// and both np and ns come back set, while nxtInterval gives false.
			Assert.True(NxTypeConverter.SQLInfo(NxDataTypes.nxtBCD, out sql, out p, out s, out np, out ns, out searchable));
			Assert.True(np && ns);
			Assert.False(NxTypeConverter.SQLInfo(NxDataTypes.nxtInterval, out sql, out p, out s, out np, out ns, out searchable));
		}

		[Fact]
		public void DotNetValuesBecomeServerText()
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			// Dates and times become typed SQL literals, and the DateTime keeps its milliseconds,
			// so 7 ms is written as .007.
			Assert.Equal("TIMESTAMP '2001-02-03 04:05:06.007'", Encoding.Default.GetString(NxTypeConverter.ConvertDotNetValue(new DateTime(2001, 2, 3, 4, 5, 6, 7), DbType.DateTime, inv, false).Value));
			Assert.Equal("DATE '2001-02-03'", Encoding.Default.GetString(NxTypeConverter.ConvertDotNetValue(new DateTime(2001, 2, 3), DbType.Date, inv, false).Value));
			// Doubles are written with enough digits to read back exactly, so 0.1 shows its binary
			// rounding as 0.10000000000000001, while the decimal 12.34 stays as written.
			Assert.Equal("0.10000000000000001", Encoding.Default.GetString(NxTypeConverter.ConvertDotNetValue(0.1, DbType.Double, inv, false).Value));
			Assert.Equal("12.34", Encoding.Default.GetString(NxTypeConverter.ConvertDotNetValue(12.34m, DbType.Currency, inv, false).Value));
			// The overload without a DbType sends strings as UTF-16: two characters give Length 4,
			// and the value decodes with Encoding.Unicode, not Encoding.Default.
			ConversionResult wide = NxTypeConverter.ConvertDotNetValue("ab", inv, false);
			Assert.Equal(4, wide.Length);
			Assert.Equal("ab", Encoding.Unicode.GetString(wide.Value));
			// Fixed-length ANSI text loses its trailing spaces, so "ab  " is sent as "ab".
			Assert.Equal("ab", Encoding.Default.GetString(NxTypeConverter.ConvertDotNetValue("ab  ", DbType.AnsiStringFixedLength, inv, false).Value));
			Assert.Equal("True", Encoding.Default.GetString(NxTypeConverter.ConvertDotNetValue(true, inv, false).Value));
			Assert.Equal(0, NxTypeConverter.ConvertDotNetNull().Length);
			// A value that cannot become the requested DbType surfaces as a plain Exception that
			// keeps the parser's FormatException as its InnerException.
			Exception e = Assert.Throws<Exception>(() => NxTypeConverter.ConvertDotNetValue("x", DbType.Int32, inv, false));
			Assert.IsType<FormatException>(e.InnerException);
			// TimeSpan maps to DbType.Time and is written with 04:05:06.007 at the end, while Guid
			// has no object mapping and throws.
			Assert.Equal(DbType.Time, NxTypeConverter.ObjectDbType(TimeSpan.Zero));
			Assert.EndsWith(" 04:05:06.007'", Encoding.Default.GetString(NxTypeConverter.ConvertDotNetValue(new TimeSpan(0, 4, 5, 6, 7), DbType.Time, inv, false).Value));
			Assert.Throws<Exception>(() => NxTypeConverter.ObjectDbType(Guid.Empty));
		}

		[Fact]
		public void ServerTextBecomesDotNetValues()
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			// The server text "(null)" comes back as DBNull.Value, not as a string.
			Assert.Equal(DBNull.Value, NxTypeConverter.ConvertNXValue("(null)", DbType.Int32, inv));
			// Int64 text comes back as a boxed long, so the expected value must be 42L; a boxed
			// int 42 would not be Equal to it.
			Assert.Equal(42L, NxTypeConverter.ConvertNXValue("42", DbType.Int64, inv));
			CultureInfo comma = (CultureInfo)inv.Clone();
			comma.NumberFormat.NumberDecimalSeparator = ",";
			// Numbers are parsed with the given culture: with "," as the decimal separator, "1,5"
			// reads as 1.5.
			Assert.Equal(1.5, NxTypeConverter.ConvertNXValue("1,5", DbType.Double, comma));
			Assert.Equal(12.34m, NxTypeConverter.ConvertNXValue("12.34", DbType.Currency, inv));
			Assert.Equal(new DateTime(2001, 2, 3), NxTypeConverter.ConvertNXValue("2001-02-03", DbType.Date, inv));
			// Guid text is handed back unparsed even when it is no Guid, while Boolean text that
			// does not parse throws.
			Assert.Equal("not a guid", NxTypeConverter.ConvertNXValue("not a guid", DbType.Guid, inv));
			Assert.Throws<Exception>(() => NxTypeConverter.ConvertNXValue("x", DbType.Boolean, inv));
		}

		[Fact]
		public void BlobsAreEscapedAsBracketedHex()
		{
			// Three bytes become six lowercase hex digits inside brackets, so Length is 8: two
			// brackets plus six digits.
			ConversionResult escaped = NxTypeConverter.EscapeNxBlob(new byte[] { 0x0a, 0xff, 0x10 });
			Assert.Equal("[0aff10]", Encoding.Default.GetString(escaped.Value));
			Assert.Equal(8, escaped.Length);
			// An empty array is written as the SQL word NULL rather than as "[]".
			Assert.Equal("NULL", Encoding.Default.GetString(NxTypeConverter.EscapeNxBlob(new byte[0]).Value));
			// Unescaping takes bare hex without brackets, in either case. An odd digit count such
			// as "0af" throws ArgumentOutOfRangeException.
			ConversionResult raw = NxTypeConverter.UnEscapeNxBlob("0aFF10");
			Assert.Equal(new byte[] { 0x0a, 0xff, 0x10 }, raw.Value);
			Assert.Equal(3, raw.Length);
			Assert.Throws<ArgumentOutOfRangeException>(() => NxTypeConverter.UnEscapeNxBlob("0af"));
		}
	}

	public class ConnectionStringTests
	{
		[Fact]
		public void BuiltInStringDefaultsAndParsing()
		{
			// The parameterless builder starts from built-in settings with Native on. The Server
			// property puts "zenlario@" in front of the stored host, while the indexer returns the
			// stored text.
			NxDbConnectionStringBuilder builtIn = new NxDbConnectionStringBuilder();
			Assert.True(builtIn.Native);
			Assert.Equal("127.0.0.1", builtIn["Server"]);
			Assert.Equal("zenlario@127.0.0.1", builtIn.Server);

			// An empty connection string starts elsewhere: Native is off, and Port, Timeout and
			// Database fall back to 16080, 10000 and "Test".
			NxDbConnectionStringBuilder empty = new NxDbConnectionStringBuilder("");
			Assert.False(empty.Native);
			Assert.Equal(16080, empty.Port);
			Assert.Equal(10000, empty.Timeout);
			Assert.Equal("Test", empty.Database);

			// Keys match regardless of case, and unknown keys such as Extra are kept and readable.
			// Port must parse as an integer and Native as a boolean, so "yes" fails with
			// FormatException.
			NxDbConnectionStringBuilder b = new NxDbConnectionStringBuilder("server=db1;PORT=99;Native=True;Extra=x");
			Assert.Equal("db1", b.Server);
			Assert.Equal(99, b.Port);
			Assert.True(b.Native);
			Assert.True(b.ContainsKey("Extra"));
			Assert.Equal("x", b["Extra"]);
			Assert.Throws<FormatException>(() => new NxDbConnectionStringBuilder("Port=abc"));
			Assert.Throws<FormatException>(() => new NxDbConnectionStringBuilder("Native=yes"));

			// Removing Port brings back the 16080 default, and setting Native to null still leaves
			// it reading true.
			b.Remove("Port");
			Assert.Equal(16080, b.Port);
			b["Native"] = null;
			Assert.True(b.Native);
		}

		[Fact]
		public void CommaTextQuotesPairsAndStripsTheServerPrefix()
		{
			NxDbConnectionStringBuilder b = new NxDbConnectionStringBuilder();
			// The expected text fixes every key and its order. Each pair is quoted except Port and
			// Native, and Server appears without the "zenlario@" prefix.
			Assert.Equal("\"Server=127.0.0.1\",\"Database=Test\",Port=16080,Native=True,\"Embedded=False\",\"Username=\",\"Password=\",\"Timeout=10000\",\"BlockReadSize=0\",\"NativeTransportType=TCP/IPV4\",\"SecureTransportKey=\"", b.CommaText());
			// Setting Server to an empty string does not empty the pair: the text still starts
			// with Server=127.0.0.1.
			b.Server = "";
			Assert.StartsWith("\"Server=127.0.0.1\"", b.CommaText());
		}
	}

	public class TokenizerTests
	{
		/// <summary>
		/// Builds a dataset from an empty version-2 buffer of 32 bytes, 8 plus six 4-byte fields,
		/// so only the SQL text can decide basetablename.
		/// </summary>
		private static string BaseTable(string cmd)
		{
			// An empty version-2 result: data block size 0, then a header without records or columns.
			byte[] buf = new byte[8 + 6 * 4];
			// Only the version is written; every other byte stays zero.
			BitConverter.GetBytes(2).CopyTo(buf, 0);
			NxDataset ds = new NxDataset(1, cmd, ref buf, buf.Length, false);
			// This dataset is never closed, so its finalizer is suppressed here, while the next
			// test closes its dataset with Close instead.
			GC.SuppressFinalize(ds);
			return ds.basetablename;
		}

		[Fact]
		public void DatasetWithoutProxyReadsUnnamedColumnsAndCloses()
		{
			// One nxtInt32 column, no records and no header names.
			byte[] buf = new byte[8 + 9 * 4];
			// The buffer is 44 bytes, 8 plus nine 4-byte fields. Besides the version at offset 0,
			// only offsets 20 and 24 are set, giving the single nxtInt32 column; nothing in the
			// buffer names it.
			BitConverter.GetBytes(2).CopyTo(buf, 0);
			BitConverter.GetBytes(1).CopyTo(buf, 20);
			BitConverter.GetBytes((int)NxDataTypes.nxtInt32).CopyTo(buf, 24);
			// The true passed last is expected back from IncludesBlobs, though the only column
			// holds integers.
			NxDataset ds = new NxDataset(1, "select 1", ref buf, buf.Length, true);
			Assert.Equal("", ds.Columns[0].Name);
			Assert.True(ds.IncludesBlobs);
			ds.Close();
		}

		[Fact]
		public void FindsTheSingleTableOfASelect()
		{
			// The found name is lowercased and loses any qualifier, even with a space before the
			// dot. A second table, a join, a subquery, a statement other than SELECT, or more than
			// one statement each give "".
			Assert.Equal("orders", BaseTable("SELECT a, b FROM Orders WHERE a = 1"));
			Assert.Equal("orders", BaseTable("select * from db.orders"));
			Assert.Equal("orders", BaseTable("select * from db .orders"));
			Assert.Equal("", BaseTable("select * from a, b"));
			Assert.Equal("", BaseTable("select * from a join b on a.x = b.x"));
			Assert.Equal("", BaseTable("select (select 1) from a"));
			Assert.Equal("", BaseTable("update a set x = 1"));
			Assert.Equal("", BaseTable("select 1; select 2;"));
		}
	}

	public class ToolsTests
	{
		[Fact]
		public void StringListReadsAndWritesNamedValues()
		{
			// Names match without case and are trimmed along with their values, so " B = two "
			// answers to "b". The entry c has no "=" and gives null.
			nxStringlist l = new nxStringlist("a=1, B = two ,c", ",");
			Assert.Equal("1", l.Value("A"));
			Assert.Equal("two", l.Value("b"));
			Assert.Null(l.Value("c"));
			// The string overload returns its default for a missing name. The int overload also
			// returns its default when the value, "two", is no number, and parses "1" when the
			// value is a number.
			Assert.Equal("dflt", l.Value("zz", "dflt"));
			Assert.Equal(7, l.Value("b", 7));
			Assert.Equal(1, l.Value("a", 7));
			// CommaText keeps each entry as given between its outer spaces, inner spaces included,
			// and ends with a trailing separator.
			Assert.Equal("a=1,B = two,c,", l.CommaText);
			// SetValue rewrites the whole entry with the name as passed, so "B = two" becomes
			// "b=3".
			l.SetValue("b", "3");
			Assert.Equal("3", l.Value("B"));
			Assert.Equal("a=1,b=3,c,", l.CommaText);
			// A null text gives an empty list. The constructor without a separator splits on line
			// breaks, and SetValue adds c as a new entry.
			Assert.Equal("", new nxStringlist(null, ",").CommaText);
			nxStringlist lines = new nxStringlist("a=1\nb=2");
			lines.SetValue("c", "3");
			Assert.Equal("2", lines.Value("b"));
			Assert.Equal("3", lines.Value("c"));
		}

		[Fact]
		public void ExtendedBytesBecomeDoubles()
		{
			// -2.5 as an 80-bit extended value behind two other bytes: mantissa 0xA000000000000000,
			// sign and exponent 0xC000.
			byte[] b = { 7, 7, 0, 0, 0, 0, 0, 0, 0, 0xA0, 0x00, 0xC0 };
			// Offset 2 skips the two leading 7s, so the ten bytes from index 2 hold the value.
			// Little-endian, the mantissa's top byte 0xA0 is at index 9 and the sign and exponent
			// are at indexes 10 and 11.
			Assert.Equal(-2.5, TypeConversions.ExtendedAsBytesToDouble(ref b, 2));
		}

		[Fact]
		public void StringToolsHexAndLineLists()
		{
			// toHex writes uppercase digits, unlike the lowercase hex of EscapeNxBlob, and gives
			// null for a null array.
			Assert.Equal("0AFF", StringTools.toHex(new byte[] { 0x0a, 0xff }));
			Assert.Null(StringTools.toHex(null));
			Assert.Null(StringTools.GetStringArray(""));
			// GetStringArray gives null for empty text. Otherwise it drops the part of a line
			// after a NUL character, splits on CR and LF, trims each line and skips empty ones;
			// extra characters passed in are trimmed too, here the brackets around x.
			Assert.Equal(new[] { "one", "two" }, StringTools.GetStringArray("one\0junk\r\n\r two \r"));
			Assert.Equal(new[] { "x" }, StringTools.GetStringArray("[x]\r", new[] { '[', ']' }));
		}
	}
}

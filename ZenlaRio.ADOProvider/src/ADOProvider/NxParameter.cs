using System;
using System.Data;
using System.Data.Common;
using ZenlaRio.Tools;

namespace ZenlaRio.ADOProvider
{	
	/// <summary>
	/// Represents a parameter to a Command object, and optionally, its mapping to DataSet columns. 
	/// </summary>
	[Serializable]
	public class NxParameter:DbParameter
	{
		#region Fields

		/// <summary>
		/// Binary is both the default and the marker that lets the Value setter infer the type.
		/// </summary>
		private DbType m_dbType = DbType.Binary;
		private NxDataTypes m_NXType;
		private ParameterDirection m_direction = ParameterDirection.Input;
		private bool m_fNullable = false;
		private string m_sParamName = null;
		private string m_sSourceColumn = null;
		private DataRowVersion m_sourceVersion = DataRowVersion.Current;
		private object m_value = null;

		private byte precision = 0x00;
		private byte scale = 0x00;
		internal NxParameterCollection Parent = null;
		private int size = 0;
		private bool _SourceColumnNullMapping;
		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of <see cref="NxParameter"/>.
		/// </summary>
		public NxParameter(){}

		/// <summary>
		/// Initializes a new instance based the on an given parameter name and <see cref="DbType"/>. 
		/// </summary>
		/// <param name="parameterName">The name of the parameter</param>
		/// <param name="type">One of the <see cref="DbType" /> values.</param>
		public NxParameter(string parameterName, DbType type)
		{
			m_sParamName = parameterName;
			m_dbType = type;
			// SourceColumn defaults to the parameter name, so DataSet mapping works without
			// setting it.
			m_sSourceColumn = parameterName;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="NxParameter"/> based on the
		/// given parameter name.
		/// </summary>
		/// <param name="parameterName">The name of the parameter.</param>
		public NxParameter(string parameterName)
		{
			m_sParamName = parameterName;
			m_sSourceColumn = parameterName;
		}


		/// <summary>
		/// Initializes a new instance of <see cref="NxParameter"/> based on the given parameter 
		/// name and value.
		/// </summary>
		/// <param name="parameterName">The name of the parameter.</param>
		/// <param name="value">An <see cref="Object"/> that is the value of the <see cref="NxParameter"/>.</param>
		public NxParameter(string parameterName, object value)
		{
			m_sParamName = parameterName;
			// DbType is still the Binary default here, so it is inferred from this value.
			this.Value = value;
			m_sSourceColumn = parameterName;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="NxParameter"/> based on the given 
		/// attributes.
		/// </summary>
		/// <param name="parameterName">The name of the parameter.</param>
		/// <param name="type">One of the <see cref="DbType" /> values.</param>
		/// <param name="value">An <see cref="Object"/> that is the value of the <see cref="NxParameter"/>.</param>
		public NxParameter(string parameterName, DbType type, object value)
		{
			m_sParamName = parameterName;
			// DbType is set before Value so an explicit type is kept; only an explicit Binary is
			// still replaced by the inferred one.
			m_dbType = type;
			this.Value = value;
			m_sSourceColumn = parameterName;
		}

		#endregion

		#region Methods

		/// <summary>
		/// For internal use only.  Gets the DbType - left for backward
		/// compatibility.
		/// </summary>
		/// <returns>DbType of the parameter.</returns>
		public DbType GetDatabaseType()
		{
			return DbType;
		}

		/// <summary>
		/// For internal use only.  Returns the name of the class instance.
		/// </summary>
		/// <returns>Name of the class instance.</returns>
		public override string ToString()
		{
			return m_sParamName;
		}


		/// <summary>
		/// Gets or sets the maximum number of digits used to represent the <see cref="Value" />.
		/// </summary>
		/// <value>The maximum number of digits used to represent the <see cref="Value"/> property. 
		/// The default value is 0, which indicates that a provider sets the precision for <see cref="Value"/>.</value>
		public byte Precision { 
			get	{ return precision; }
			set { precision = value; } 
		}


		/// <summary>
		/// Gets or sets the number of decimal places to which <see cref="Value" /> is resolved. 
		/// </summary>
		/// <value>The number of decimal places to which <see cref="Value"/> is resolved. 
		/// The default is 0.</value>
		public byte Scale { 
			get	{ return scale; } 
			set { scale = value; } 
		}

		/// <summary>
		/// Gets or sets the ZenlaRio data type to use for the parameter.. 
		/// </summary>
		public NxDataTypes NXType {
			get {return m_NXType;}
			set {this.m_NXType = value;}
		}

		/// <summary>
		/// Creates a new <see cref="NxParameter"/> that is a copy of the current instance.
		/// </summary>
		/// <returns>A new <see cref="NxParameter"/> that is a copy of this instance.</returns>
		public object Clone()
		{
			NxParameter clone = new NxParameter();
			clone.ParameterName = this.ParameterName;
			clone.SourceColumn = this.SourceColumn;
			clone.SourceVersion = this.SourceVersion;
			clone.Precision = this.Precision;
			clone.Scale = this.Scale;
			clone.Size = this.Size;
			clone.Direction = this.Direction;
			// DbType is copied before Value so the clone's setter keeps the copied type instead of
			// inferring a new one, unless that type is Binary.
			clone.DbType = this.DbType;
			clone.NXType = this.NXType;
			// ICloneable values such as arrays are cloned so the copy does not share a mutable
			// buffer with this parameter; other values are shared as they are.
			if( this.Value is ICloneable )
				clone.Value = ((ICloneable)this.Value).Clone();
			else
				clone.Value = this.Value;
			clone.IsNullable = this.IsNullable;
			return clone;
		}

		/// <summary>
		/// Always set DB type based on type of value
		/// </summary>
		/// <returns>DbType</returns>
		private DbType _inferType(Object value) 
		{
			// Only called from the Value setter, after the value has been stored and null and
			// DBNull filtered out, so this.Value equals the argument here.
			if( this.Value == null) 
			{
				return DbType.String;
			}
        
			// Guid and byte[] are matched by name before the type code because both report
			// TypeCode.Object and would otherwise map to DbType.Object.
			if( value.GetType().FullName.Equals("System.Guid") ) 
			{
				return DbType.Guid;
			}

			if( value.GetType().FullName.Equals("System.Byte[]") ) 
			{
				return DbType.Binary;
			}

			TypeCode tc = TypeCode.Empty;

			tc = Type.GetTypeCode(value.GetType());
			switch( tc ) 
			{
				case TypeCode.Empty:
					throw new Exception("Invalid data type " + tc.ToString());
				case TypeCode.Object:
					return DbType.Object;
				case TypeCode.DBNull:
					throw new Exception("Invalid data type " + tc.ToString());
				case TypeCode.Char:
					return DbType.StringFixedLength;
				case TypeCode.SByte:
					return DbType.SByte;
				case TypeCode.UInt16:
					return DbType.UInt16;
				case TypeCode.UInt32:
					return DbType.UInt32;
				case TypeCode.UInt64:
					return DbType.UInt64;
				case TypeCode.Boolean:
					return DbType.Boolean;
				case TypeCode.Byte:
					return DbType.Byte;
				case TypeCode.Int16:
					return DbType.Int16;
				case TypeCode.Int32:
					return DbType.Int32;
				case TypeCode.Int64:
					return DbType.Int64;
				case TypeCode.Single:
					return DbType.Single;
				case TypeCode.Double:
					return DbType.Double;
				case TypeCode.Decimal:
					return DbType.Decimal;
				case TypeCode.DateTime:
					return DbType.DateTime;
				case TypeCode.String:
					return DbType.String;
				default:
					throw new Exception("Value is of unknown data type");
			}
		}
		#endregion

		#region Properties


		/// <summary>
		/// Gets or sets the maximum size, in bytes, of the data.
		/// </summary>
		/// <value>The maximum size, in bytes, of the data within the column. 
		/// The default value is inferred from the parameter value.</value>
		public override int Size
		{
			get {return size;}
			set {size = value;}
		}

		/// <summary>
		/// Gets or sets the <see cref="DbType" /> of the parameter.
		/// </summary>
		/// <value>One of the <see cref="DbType" /> values. The default is <see cref="DbType.Binary"/>.</value>
		public override DbType DbType
		{
			get { return m_dbType; }
			set { m_dbType = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the parameter is input-only, output-only, bidirectional, or a stored procedure return value parameter. 
		/// </summary>
		/// <value>One of the <see cref="ParameterDirection" /> values.  The default is Input.</value>
		public override ParameterDirection Direction
		{
			get { return m_direction; }
			set { m_direction = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the parameter accepts null values. 
		/// <b>IsNullable</b> is not used to validate the parameter's value and will not prevent sending or receiving null values when executing a
		/// command.
		/// </summary>
		/// <value><b>true</b> if null values are accepted; otherwise <b>false</b>.  The default is <b>false</b>.</value>
		public override bool IsNullable
		{
			get { return m_fNullable; }
			set { m_fNullable = value; }
		}

		/// <summary>
		/// Gets or sets the name of the <see cref="NxParameter"/>.
		/// </summary>
		/// <value>The name of the <see cref="NxParameter"/>. The default is an empty string ("").</value>
		public override string ParameterName
		{
			get { return m_sParamName; }
			set { m_sParamName = value; }
		}


		/// <summary>
		/// Gets or sets the name of the source column that is mapped to the <see cref="DataSet"/> and used for loading or returning 
		/// the <see cref="Value"/>.
		/// </summary>
		/// <value>The name of the source column that is mapped to the <see cref="DataSet"/>. The default is an empty string.</value>
		public override string SourceColumn
		{
			get { return m_sSourceColumn; }
			set { m_sSourceColumn = value; }
		}


		/// <summary>
		/// Gets or sets a <see cref="DataRowVersion" /> to use when you load <see cref="Value" />.
		/// </summary>
		/// <value>One of the <see cref="DataRowVersion" /> values. The default is <see cref="DataRowVersion.Current"/>. </value>
		public override DataRowVersion SourceVersion
		{
			get {return m_sourceVersion;}
			set {m_sourceVersion = value;}
		}

		public override object Value
		{
			get {return m_value;}
			set 
			{
				this.m_value = value;
				// Type inference runs only while DbType is still Binary, so Binary doubles as "no
				// type chosen yet". Once a value of another type has set it, later values never
				// change it: assigning 5 and then "a" leaves Int32. Null and DBNull leave the type
				// untouched, and a byte[] keeps it Binary, so the next value is still inferred.
				if( this.m_dbType == DbType.Binary && this.m_value != System.DBNull.Value && this.m_value != null )
					this.m_dbType = _inferType(value);
			}
		}


		/// <summary>
		/// Not supported.
		/// </summary>
		public override void ResetDbType()
		{
			// Throws, so the type cannot be reset through this method; setting DbType to Binary
			// makes the next value infer it again.
			throw new NotSupportedException();
		}


		public override bool SourceColumnNullMapping {
			get {return _SourceColumnNullMapping;}
			set {_SourceColumnNullMapping = value;}
		}

		#endregion
	}

}

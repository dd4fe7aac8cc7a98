using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.Versioning;
using ZenlaRio.Tools;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Provides a simple way to create and manage the contents of connection strings used by <see cref="NxConnection"/>.
	/// </summary>
	[TypeConverter(typeof(NxDbConnectionStringBuilder.NxDbConnectionStringBuilderConverter))]
	public sealed class NxDbConnectionStringBuilder : DbConnectionStringBuilder
	{
        string _server;
        string _database;
        int _port;
        bool _native;
        bool _embedded;
        string _username; 
        string _password;
        int _timeout;
        int _blockreadsize;
        string _nativetransporttype;
        string _securetransportkey;

		/// <summary>
		/// Initializes a new instance of the <see cref="NxDbConnectionStringBuilder"/> class.
		/// </summary>
		public NxDbConnectionStringBuilder()
			: this(null)
		{ }

		/// <summary>
		/// A text value for inside a double-quoted pair: each double quote is doubled.
		/// </summary>
		private static string QuoteText(string aValue)
		{
			return (aValue ?? "").Replace("\"", "\"\"");
		}

		/// <summary>
		/// Convert to comma separated text
		/// </summary>
		public string CommaText()
		{
			string ret = "";

			string server = Server;
			if (String.IsNullOrEmpty(server))
				server = "127.0.0.1";
			int pos = server.IndexOf("@");
			if (pos > 0)
				server = server.Remove(0,pos+1);

			// Port and Native are written without quotes, and the other pairs are wrapped in
			// double quotes, so a comma inside one stays in its pair. A double quote inside a
			// text value is doubled.
			ret = 
				"\"Server=" + QuoteText(server) + "\"," +
				"\"Database=" + QuoteText(Database) + "\"," +
                "Port=" + Port.ToString() + "," +
				"Native=" + Native.ToString() + "," +
				"\"Embedded=" + Embedded.ToString() + "\"," +
				"\"Username=" + QuoteText(Username) + "\"," +
				"\"Password=" + QuoteText(Password) + "\"," +
                "\"Timeout=" + Timeout.ToString() + "\"," +
                "\"BlockReadSize=" + BlockReadSize.ToString() + "\"," +
                "\"NativeTransportType=" + QuoteText(NativeTransportType) + "\"," +
                "\"SecureTransportKey=" + QuoteText(SecureTransportKey) + "\"";
			return ret;
		}

		/// <summary>
		/// Indicates whether the specified key should be serialized; always true.
		/// </summary>
		/// <param name="keyword">The key to check.</param>
		/// <returns>Always true.</returns>
		public override bool ShouldSerialize(string keyword)
		{
			// Every keyword is reported as serializable, even when it holds its default value.
			return true;
		}
		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="NxDbConnectionStringBuilder"/> class.
		/// </summary>
		/// <param name="connectionString">The basis for the object's internal connection information.
		/// Parsed into name/value pairs.</param>
		/// <exception cref="ArgumentException">Invalid connection string format.</exception>
		public NxDbConnectionStringBuilder(string connectionString)
			: base(true)
		{
			// Clear runs before parsing so that every field holds its default. Any keyword missing
			// from connectionString keeps that default.
			Clear();

			// A null argument, including from the parameterless constructor, loads this built-in
			// string. An empty string is still parsed as given, so it yields only the defaults
			// from Clear.
			if (connectionString == null)
                connectionString =
                    "Server=zenlario@127.0.0.1;" +
                    "Database=Test;" +
                    "Port=16080;" +
                    "Native=true;" +
                    "Embedded=false;" +
                    "NativeTransportType=TCP/IPV4;";
                        
			// Assigning ConnectionString makes the base class parse the pairs and call this
			// indexer's setter for each one. Known keywords therefore land in the typed fields,
			// and unknown ones are kept as raw entries.
			ConnectionString = connectionString;
		}
		#endregion

		/// <summary>
		/// Clears the contents of the <see cref="NxDbConnectionStringBuilder"/> instance.
		/// </summary>
		public override void Clear()
		{
			base.Clear();
			// The cast from i to Keywords assumes _validKeywords lists the names in the same order
			// as the Keywords enum. Reordering either one resets the wrong fields, or throws once
			// an index falls outside the switch.
			for (int i = 0; i < _validKeywords.Length; ++i)
                Reset((Keywords)i);
            // These assignments run after the Reset loop, so they decide the final defaults. Reset
            // gives Native true, but after Clear Native is false.
            _database = "Test";
            _server = "zenlario@127.0.0.1";
            _port = 16080;
            _embedded = false;
            _native = false;
            _username = "";
            _password = "";
            _timeout = 10000;
            _blockreadsize = 0;
            _nativetransporttype = "TCP/IPV4";
            _securetransportkey = "";
		}

		/// <summary>
		/// Indicates whether the specified key exists in this <see cref="NxDbConnectionStringBuilder"/> instance.
		/// </summary>
		/// <param name="keyword">The key to locate in the <see cref="NxDbConnectionStringBuilder"/>.</param>
		/// <returns>true if the <see cref="NxDbConnectionStringBuilder"/> contains an entry with the specified key; otherwise false.</returns>
		public override bool ContainsKey(string keyword)
		{
			// Known keywords count as present even after Remove, because _keywords never changes.
			return (_keywords.ContainsKey(keyword) || base.ContainsKey(keyword));
		}

		private static string ConvertToString(object value)
		{
			return value.ToString();
		}

		object GetAt(Keywords index)
		{
			switch (index)
			{
                case Keywords.Database		: return Database;
				case Keywords.Server		    :
                    {
                        int pos = Server.IndexOf("@");
                        if (pos > 0)
                            return Server.Remove(0,pos+1);
                        else
                            return Server;
                    }
                case Keywords.Port              : return Port;
				case Keywords.Native			: return Native;
				case Keywords.Embedded			: return Embedded;
				case Keywords.Username			: return Username;
				case Keywords.Password			: return Password;
				case Keywords.Timeout			: return Timeout;
                case Keywords.BlockReadSize     : return BlockReadSize;
                case Keywords.NativeTransportType: return NativeTransportType;
                case Keywords.SecureTransportKey: return SecureTransportKey;
			}

            // This is reached only for a Keywords value that the switch does not handle, such as a
            // new enum member added without a case.
            throw new Exception("Keyword not supported"); 
		}

        /// <summary>
        /// Determines whether the connection string contains the specified key and if so, removes it.
        /// </summary>
        /// <param name="keyword">The key to remove.</param>
		/// <returns>true if the key existed and was removed, false otherwise.</returns>
		public override bool Remove(string keyword)
		{
			if (base.Remove(keyword))
			{
				Keywords index;
                // Only unknown keywords change the set of properties, so only they need the
                // descriptor cache cleared.
                if (_keywords.TryGetValue(keyword, out index))
                    Reset(index);
                else
                    ClearPropertyDescriptors();
				return true;
			}
			return false;
		}

        void Reset(Keywords index)
        {
            switch (index)
			{
                case Keywords.Database 		    : _database = "Test"; break;
                case Keywords.Server		    : _server = "zenlario@127.0.0.1"; break;
                case Keywords.Port			    : _port = 16080; break;
				case Keywords.Embedded	 	    : _embedded = false; break;
				case Keywords.Native	 	    : _native = true; break;
				case Keywords.Username 		    : _username = ""; break;
				case Keywords.Password 		    : _password = ""; break;
                case Keywords.Timeout           : _timeout = 10000; break;
                case Keywords.BlockReadSize     : _blockreadsize = 0; break;
                case Keywords.NativeTransportType: _nativetransporttype = "TCP/IPV4"; break;
                case Keywords.SecureTransportKey: _securetransportkey = ""; break;
                default                         : throw new Exception("Keyword Not Supported");
            } 
        }
		/// <summary>
		/// This writes to the base dictionary, which is what ConnectionString is rebuilt from. Each
		/// property setter calls it before updating its field, so an exception from the base leaves
		/// the field unchanged.
		/// </summary>
		private void SetValue(string keyword, string value)
		{
			base[keyword] = value;
		}
		/// <summary>
		/// Retrieves a value corresponding to the supplied key from this <see cref="NxDbConnectionStringBuilder"/>.
		/// </summary>
		/// <param name="keyword">The key of the item to retrieve.</param>
		/// <param name="value">The value corresponding to the key.</param>
		/// <returns>true if keyword was found within the connection string, false otherwise.</returns>
		/// <exception cref="ArgumentNullException">The keyword passed in was a null reference.</exception>
		public override bool TryGetValue(string keyword, out object value)
		{
			Keywords index;
            // For a known keyword this always returns true, with either the current value or the
            // default value.
            if (_keywords.TryGetValue(keyword, out index))
	        {
		        value = GetAt(index);
		        return true;
	        }
	        // Keywords that are not in the table fall back to the raw entries held by the base
	        // class.
	        return base.TryGetValue(keyword, out value);
		}

		#region Properties
		[RefreshProperties(RefreshProperties.All ), DisplayName("Server")]
		public string Server
		{
            get { return _server; }
            set 
            {   
                SetValue("Server", value);
                _server = value;
            }
		}
		[DisplayName("Port"), RefreshProperties(RefreshProperties.All)]
        public int Port
        {
            get { return _port; }
            set 
            { 
                SetValue("Port", value.ToString());
                _port = value;
            }
        }

		[RefreshProperties(RefreshProperties.All ), DisplayName("Embedded")]
		public bool Embedded
		{
            get { return _embedded; }
            set
            {
                SetValue("Embedded", value.ToString());
				_embedded = value;
            }
		}
		[RefreshProperties(RefreshProperties.All ), DisplayName("Native")]
		public bool Native
		{
            get { return _native; }
            set
            {
                SetValue("Native", value.ToString());
				_native = value;
            }
		}
		[DisplayName("Database"), RefreshProperties(RefreshProperties.All)]
		public string Database
		{
            get { return _database; }
            set 
            { 
                SetValue("Database", value);
				_database = value;
            }
		}
		[DisplayName("Username"), RefreshProperties(RefreshProperties.All)]
		public string Username
		{
			get { return _username; }
			set 
			{ 
				SetValue("Username", value);
				_username = value;
			}
		}
		[DisplayName("Password"), RefreshProperties(RefreshProperties.All)]
		public string Password
		{
			get { return _password; }
			set 
			{ 
				SetValue("Password", value);
				_password = value;
			}
		}
		[DisplayName("Timeout"), RefreshProperties(RefreshProperties.All)]
		public int Timeout
		{
			get { return _timeout; }
			set 
			{ 
				SetValue("Timeout", value.ToString());
				_timeout = value;
			}
		}
        
		[DisplayName("BlockReadSize"), RefreshProperties(RefreshProperties.All)]
        public int BlockReadSize
        {
            get { return _blockreadsize; }
            set
            {
                SetValue("BlockReadSize", value.ToString());
                _blockreadsize = value;
            }
        }

		[DisplayName("NativeTransportType"), RefreshProperties(RefreshProperties.All)]
        public string NativeTransportType
        {
            get { return _nativetransporttype; }
            set
            {
                SetValue("NativeTransportType", value);
                _nativetransporttype = value;
            }
        }

		[DisplayName("SecureTransportKey"), RefreshProperties(RefreshProperties.All)]
        public string SecureTransportKey
        {
            get { return _securetransportkey; }
            set
            {
                SetValue("SecureTransportKey", value);
                _securetransportkey = value;
            }
        }
		
		#endregion

		#region Accesors
		/// <summary>
		/// Gets or sets the value associated with the specified key.
		/// </summary>
		/// <value>The value associated with the specified key.</value>
		public override object this[string keyword]
		{
			get
			{
				Keywords index;
				if (_keywords.TryGetValue(keyword, out index))
					return GetAt(index);
				return base[keyword];
			}
			set
			{
				// A null value removes the key, and for a known keyword Remove puts its field back
				// to the default.
				if (value != null)
				{
					Keywords index;
                    if (NxDbConnectionStringBuilder._keywords.TryGetValue(keyword, out index))
	                {
		                switch (index)
		                {
			                case Keywords.Database		: Database = ConvertToString(value); break;
			                case Keywords.Server		    : Server = ConvertToString(value); break;
                            // Convert.ToInt32 accepts the parsed string, for example "16080". It
                            // throws FormatException for non-numeric text, and OverflowException
                            // for values beyond the range of int.
                            case Keywords.Port          : Port = Convert.ToInt32(value); break;
			                // Convert.ToBoolean on a string accepts only "True" or "False", in any
			                // case. Text such as "1" or "yes" throws FormatException.
			                case Keywords.Native        : Native = Convert.ToBoolean(value); break;
			                case Keywords.Embedded	    : Embedded = Convert.ToBoolean(value); break;
			                case Keywords.Username	    : Username = ConvertToString(value); break;
			                case Keywords.Password	    : Password = ConvertToString(value); break;
			                case Keywords.Timeout	    : Timeout = Convert.ToInt32(value); break;
                            case Keywords.BlockReadSize : BlockReadSize = Convert.ToInt32(value); break;
                            case Keywords.NativeTransportType: NativeTransportType = ConvertToString(value); break;
                            case Keywords.SecureTransportKey: SecureTransportKey = ConvertToString(value); break;
			                default						: throw new Exception("Keyword Not Supported: " + ConvertToString(value)); 
		                }
		                // Known keywords return here because the property setter has already
		                // stored the value through SetValue.
		                return;
	                }

	                // Otherwise just insert a value.
	                base[keyword] = value;
	                // An unknown keyword adds a new entry, so the cached property descriptors are
	                // dropped to let designers see it.
	                ClearPropertyDescriptors();
				}
				else
				{
					Remove(keyword);
				}
			}
		}
		/// <summary>
		/// Gets an <see cref="ICollection"/> containing the keys of the <see cref="NxDbConnectionStringBuilder"/>.
		/// </summary>
		/// <value>The keys of the <see cref="NxDbConnectionStringBuilder"/>.</value>
		public override ICollection Keys
		{
			// This always returns all eleven known names, whether set or not. Entries added under
			// unknown keywords are not listed.
			get
			{
				StringCollection keys = new StringCollection();
				keys.AddRange(_validKeywords);
				return keys;
			}
		}
		#endregion

		#region Keywords
		enum Keywords
		{
			Server,
			Database,
			Port,
			Native,
			Embedded,
			Username,
			Password,
			Timeout,
            BlockReadSize,
            NativeTransportType,
            SecureTransportKey
		}

        /// <summary>
        /// The order must match the Keywords enum, because Clear resets fields by index.
        /// </summary>
        static readonly string[] _validKeywords = new string[]
        {
            "Server", "Database", "Port", "Native", "Embedded", "Username", "Password", "Timeout",
            "BlockReadSize", "NativeTransportType", "SecureTransportKey"
        };
		static readonly Dictionary<string, Keywords> _keywords = CreateKeywordsDictionary();
		private static Dictionary<string, Keywords> CreateKeywordsDictionary()
		{
			// The comparer ignores case, so "server" and "SERVER" both map to Keywords.Server.
			Dictionary<string, Keywords> hash = new Dictionary<string, Keywords>(11, StringComparer.OrdinalIgnoreCase);
			hash.Add("Server", Keywords.Server);
			hash.Add("Database", Keywords.Database);
			hash.Add("Port", Keywords.Port);
			hash.Add("Native",   Keywords.Native);
			hash.Add("Embedded",   Keywords.Embedded);
			hash.Add("Username", Keywords.Username);
			hash.Add("Password", Keywords.Password);
			hash.Add("Timeout",  Keywords.Timeout);
            hash.Add("BlockReadSize", Keywords.BlockReadSize);
            hash.Add("NativeTransportType", Keywords.NativeTransportType);
            hash.Add("SecureTransportKey", Keywords.SecureTransportKey);

			return hash;
		}
		#endregion

		#region Nested types

        [CoverageExclude]
		internal sealed class NxDbConnectionStringBuilderConverter : ExpandableObjectConverter
		{
			public NxDbConnectionStringBuilderConverter()
			{
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				// Reporting InstanceDescriptor support is what allows code generation to emit a
				// constructor call instead of setting each property.
				if (typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) == destinationType)
				{
					return true;
				}
				return base.CanConvertTo(context, destinationType);
			}
			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (destinationType == null)
					throw new Exception("destinationType = null");

				if (typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) == destinationType)
				{
					// Values of any other type fall through to the base converter.
					NxDbConnectionStringBuilder options = (value as NxDbConnectionStringBuilder);
					if (options != null)
					{
						return ConvertToInstanceDescriptor(options);
					}
				}
				return base.ConvertTo(context, culture, value, destinationType);
			}
			private System.ComponentModel.Design.Serialization.InstanceDescriptor ConvertToInstanceDescriptor(NxDbConnectionStringBuilder options)
			{
				// The designer recreates the builder as a call to the string constructor with the
				// current ConnectionString. Keeping that public constructor is needed, because
				// GetConstructor would otherwise return null.
				Type[] argTypes = new Type[] { typeof(string) };
				object[] args = new object[] { options.ConnectionString };
				ConstructorInfo member = typeof(NxDbConnectionStringBuilder).GetConstructor(argTypes);
				return new System.ComponentModel.Design.Serialization.InstanceDescriptor(member, args);
			}
		}

		#endregion
	}
}

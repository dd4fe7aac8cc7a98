/*
 * Runs SQL and stored-procedure calls through the connection's NxDatasetProxy as an ADO.NET
 * DbCommand. ExecuteNonQuery, ExecuteScalar and ExecuteDbDataReader check that the connection is
 * open, then create a statement ID on the proxy. ProcessParams builds the final text: it adds the
 * schema prefix, wraps stored procedures and table names, and binds each parameter with
 * SetParameter. It also turns the first remaining "?" into that parameter's ":name". The text is
 * UTF-8 encoded and decoded, handed to Execute, and the returned NxDataset becomes a row count, a
 * scalar or an NxDataReader. Reading StatementText or executing can rewrite the stored CommandText
 * when it contains ##SCHEMA.
 */
using System;
using System.Data;
using System.Text;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.ComponentModel;
using System.Drawing;
using System.Data.Common;
using System.Globalization;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Summary description for NxCommand.
	/// </summary>
	[ToolboxBitmap(typeof(NxCommand))]
	[Serializable]
	public class NxCommand : System.Data.Common.DbCommand , ICloneable
	{
		#region Declarations 

		private NxBaseConnection m_connection=null;

		private bool _disposed;

		private bool fPrepared=false;

		private NxTransaction m_txn=null;
		private string m_sCmdText=null;
		private System.Data.CommandType m_commandtype=System.Data.CommandType.Text;
		private uint	fBufferSize = 1048576;
		private uint	fInitialBufferSize = 1048576;
		private System.Data.UpdateRowSource m_updatedRowSource=System.Data.UpdateRowSource.None;
		internal NxParameterCollection m_parameters=null;
		
		private bool m_FetchBlobs = true;

		private bool m_DesignTimeVisible = true;

		/// <summary>
		/// Default timeout used when no connection is given; the connection constructors replace it
		/// with the connection's ConnectionTimeout.
		/// </summary>
		private int fTimeOut=10000;

		/// <summary>
		/// Culture passed to NxTypeConverter when parameter values are converted, so number and
		/// date formatting does not follow the current thread culture.
		/// </summary>
		private CultureInfo m_objCultureInfo=CultureInfo.InvariantCulture;
        
		#endregion

        #region INIT

		public NxCommand()
		{
			// do nothing
			m_parameters = new NxParameterCollection(this);
		}

		/// <summary>
		/// The connection is dereferenced at once to copy its timeout, so a null connection throws
		/// NullReferenceException here.
		/// </summary>
		public NxCommand(NxBaseConnection aConnection)
		{			
            m_parameters = new NxParameterCollection(this);
			m_connection = aConnection;
			fTimeOut = m_connection.ConnectionTimeout;
			
		}

		public NxCommand(string cmdText)
		{
			m_parameters = new NxParameterCollection(this);
			m_sCmdText=cmdText;
		}

		
		public NxCommand(string cmdText,NxConnection connection)
		{
		   m_parameters = new NxParameterCollection(this);
			m_sCmdText=cmdText;			
			m_connection=connection;
			fTimeOut = m_connection.ConnectionTimeout;
		}

		public NxCommand(string cmdText,NxConnection connection,NxTransaction txn)
		{
			m_parameters = new NxParameterCollection(this);
			m_sCmdText=cmdText;			
			m_connection=connection;
			m_txn=txn;
			fTimeOut = m_connection.ConnectionTimeout;
			
		}
		
         ~NxCommand()
        {
            Dispose(false);
        }

       	/// <summary>
       	/// Only drops the connection reference; the connection itself is not closed and no
       	/// statement is released here.
       	/// </summary>
       	protected override void Dispose(bool disposing)
		{
			if(!this._disposed)
			{
				if (disposing)
				{					
					m_connection=null;
				}
				this._disposed=true;
			}
			base.Dispose(disposing);
			
		}

		protected long CreateStatementID()
		{
			long NxStatementID;
			m_connection.NxDatasetProxy.CreateStatement(out NxStatementID);
			return NxStatementID;
		}

		/// <summary>
		/// IDs of zero or below are not sent to the proxy, so callers pass -1 to mean "already
		/// handed off".
		/// </summary>
		protected void FreeStatementID(long nxStatementID)
		{
			
			if (nxStatementID > 0)
			{
			 m_connection.NxDatasetProxy.FreeStatement(nxStatementID);
			}
			nxStatementID=-1;
		}
	  
		#endregion

		#region Properties

		public override string CommandText
		{
			get{ return m_sCmdText;}
			set
			{
				m_sCmdText=value;
				fPrepared=false;
			}
		}

		/// <summary>
		/// Maps exactly 300 to 3000 and stores every other value unchanged; for example, setting
		/// 300 and reading it back gives 3000, while 301 stays 301.
		/// </summary>
		public override int CommandTimeout
		{
			get{ return fTimeOut;}
			set{ 
                
				 if(value == 300)
                    value = 3000;

				fTimeOut = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public NxParameterCollection Parameters
		{
			get{ return m_parameters;}
		}

		public uint BufferSize
		{
			get{ return fBufferSize;}
			set{fBufferSize = value;}
		}

		public bool FetchBlobs
		{
			get{ return m_FetchBlobs;}
			set{m_FetchBlobs = value;}
		}
        public override bool DesignTimeVisible
        {
			get{				
				return m_DesignTimeVisible;
			}
			// TypeDescriptor.Refresh makes design-time tools re-read this component's properties
			// after visibility changes.
			set{
 			    m_DesignTimeVisible = value;
				TypeDescriptor.Refresh(this);
			}
		
         }   
 

		[Browsable(false)]
		public override System.Data.CommandType CommandType
		{
			get{ return m_commandtype;}
			set{ m_commandtype=value;}
		}

		[Browsable(false)]
		public override System.Data.UpdateRowSource UpdatedRowSource
		{
			get{ return m_updatedRowSource;}
			set{ m_updatedRowSource=value;}
		}
		#endregion

        #region Methods

        public object Clone()
        {
            // CreateInstance needs a public parameterless constructor on the runtime type, so a
            // derived command without one cannot be cloned.
            NxCommand nc = (NxCommand)Activator.CreateInstance(this.GetType());

            nc.CommandText = this.CommandText ;
            nc.CommandType = this.CommandType ;
            nc.UpdatedRowSource = this.UpdatedRowSource ;

            
            // The clone gets its own copy of the connection. This must happen before Transaction
            // is copied, because the DbConnection setter clears the transaction whenever the
            // connection changes.
            if (this.Connection != null)
                nc.Connection = (NxConnection) (this.Connection as NxConnection).Clone();
            nc.Transaction = this.Transaction ;


            nc.CommandTimeout = this.CommandTimeout ;

            // Replaces the collection built by the constructor with a copy, so parameter edits on
            // the clone do not reach this command.
            nc.m_parameters = (NxParameterCollection)this.Parameters.Clone() ;
            return nc;
        }

        public override void Cancel()
        {
            // do nothing
        }

        internal void CheckStateOpen()
        {
            if ((m_connection == null) ||
                (m_connection.State != ConnectionState.Open))
                throw new System.InvalidOperationException("Connection must be valid and open");
        }

        public override int ExecuteNonQuery()
        {            
            CheckStateOpen();

            Prepare();

            return InternalExecuteNonQuery(CommandBehavior.Default);
        }

        public override object ExecuteScalar()
        {
            CheckStateOpen();

            Prepare();

            return InternalExecuteScalar(CommandBehavior.Default);
        }

        public override void Prepare()
        {
            // fPrepared is only raised here and cleared by the CommandText setter; none of the
            // execution paths read it.
            if (!fPrepared)
            {
                fPrepared = true;
            }
        }


        protected override DbParameter CreateDbParameter()
        {
            return new NxParameter();
        }

        #endregion

        #region Execution Methods

        /// <summary>
        /// Unlike the public Execute methods, this skips CheckStateOpen; InternalExecuteReader
        /// performs it instead.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {


            Prepare();

            return InternalExecuteReader(behavior);
        }

        #endregion

        #region DbCommand Members
       

        protected override DbConnection  DbConnection
        {
            get
            {
                return m_connection;
            }
            set
            {
                // Clear the transaction on connection change.
                if (this.m_connection != value)
                {
                    this.Transaction = null;
                }
                // The cast means any connection that is not an NxConnection throws
                // InvalidCastException. Assigning the same connection keeps the current
                // transaction.
                this.m_connection = (NxConnection)value;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        protected override DbParameterCollection DbParameterCollection
        {
            get { return m_parameters; }
        }

        [Browsable(false)]
        protected override DbTransaction DbTransaction
        {
            get
            {
                return m_txn;
            }

            set
            {
                m_txn = (NxTransaction)value;
              
            }
        }
        #endregion

        #region Internal Methods
		/// <summary>
		/// Getter with side effects: for Text commands mentioning ##SCHEMA it can rewrite
		/// m_sCmdText. Empty or null text throws before any rewriting.
		/// </summary>
		private string StatementText
		{
			get
			{
                string returnval = m_sCmdText;
				if(((m_sCmdText == null) || (m_sCmdText == string.Empty)))
					throw new System.Exception("No command text specified");

				switch (CommandType)
				{
					// Builds "call name(:a, :b);" or, when a ReturnValue parameter exists, "begin
					// :ret := name(...);; end;".
					case System.Data.CommandType.StoredProcedure :
						System.Text.StringBuilder sbInitText = new System.Text.StringBuilder();

                        int count = Parameters.Count;
                        int countout = 0;
                        bool isReturnValue=false;
                        // Each ReturnValue parameter adds its own "begin :name := " prefix, but
                        // the closing "; end;" is added only once.
                        for (int i = 0; i < count; i++) {
                            NxParameter param = Parameters[i];
                            if (param.Direction == System.Data.ParameterDirection.ReturnValue) {
                                isReturnValue = true;
                                sbInitText.Append("begin ");
                                sbInitText.Append(":" + param.ParameterName);
                                sbInitText.Append(" := ");
                            }
                        }
                        if (!isReturnValue) sbInitText.Append("call ");
						sbInitText.Append(m_sCmdText);
						sbInitText.Append("(");
                        string p = "";
                        for (int i = 0; i < count; i++) {
                            NxParameter param = Parameters[i];
                            // A parameter goes into the call list when it is Output or has a
                            // non-null Value. For example, ret (ReturnValue, null), x (Input, 5)
                            // and y (Output) with text proc give "begin :ret := proc(:x, :y);;
                            // end;". An InputOutput parameter with a null Value is left out.
                            if (((param.Direction != System.Data.ParameterDirection.ReturnValue)
                                && (param.Direction == System.Data.ParameterDirection.Output))
                                    || (param.Value != null)
                                    || (param.Direction == System.Data.ParameterDirection.Output)) {
                                sbInitText.Append(p);
                                p = ", ";
                                countout++;
                                sbInitText.Append(":" + param.ParameterName);
                            }
                        }
                        sbInitText.Append(");");
                        if (isReturnValue) sbInitText.Append("; end;");
                        return sbInitText.ToString();

					case System.Data.CommandType.Text :

						// The check ignores case. For example, "select a from ##schema" becomes
						// "select DISTINCT  a from ##schema". Once stored, it starts with "SELECT
						// DISTINCT ", so later reads do not insert it again.
						if(m_sCmdText.ToUpper().Contains("##SCHEMA"))
						{
							if((m_sCmdText.ToUpper().StartsWith("SELECT"))&&
							  (!m_sCmdText.ToUpper().StartsWith("SELECT DISTINCT ")))
							{
								m_sCmdText = m_sCmdText.Insert(6," DISTINCT ");
							}

							
						}
					
						return m_sCmdText;

							 
				}
                // Reached only for TableDirect: the table name, which ProcessParams wraps in a
                // select.
                return returnval;
			}
		}

		/// <summary>
		/// Because StatementText is read first, DISTINCT is inserted before the SET prefix is
		/// prepended; after that the text no longer starts with SELECT.
		/// </summary>
		private void PrepareSchema()
		{
			if(this.StatementText.ToUpper().Contains("##SCHEMA"))
			{

			 
				// This prepends to the stored command text, so CommandText itself changes. The
				// check above still matches afterwards, so the prefix is added only once.
				if (!m_sCmdText.StartsWith("SET $SQL$NO_HASH_JOIN = 1; SET $SQL$NO_MERGE_JOIN = 1; "))
					m_sCmdText = "SET $SQL$NO_HASH_JOIN = 1; SET $SQL$NO_MERGE_JOIN = 1; " + m_sCmdText;

				// Assigned through the property, so this raised timeout stays on the command for
				// every later execution.
				CommandTimeout = 10000000;

				// The schema service is optional; without it, only the text rewrite and timeout
				// change take effect.
				INxSchemaExtensions schemaExtensions = ((IServiceProvider)ZenlaRioProviderFactory.Instance).GetService(typeof(INxSchemaExtensions))as INxSchemaExtensions;
				if (schemaExtensions != null)
					schemaExtensions.BuildTempSchema((NxConnection)m_connection);
			}
		}

		/// <summary>
		/// Returns the final command text as UTF-8 bytes; as a side effect it binds every parameter
		/// on the given statement ID.
		/// </summary>
		private byte[] ProcessParams(long anxStatementID,string strCommandText,NxParameterCollection objParameters,CultureInfo objCulture, System.Data.CommandBehavior behavior) 
		{
			PrepareSchema();

			switch (m_commandtype) 
			{
				case System.Data.CommandType.StoredProcedure :
					 strCommandText = this.StatementText;
					 

                    break;
				
				case System.Data.CommandType.TableDirect:
					// The text is used as the table name inside double quotes; for example, Orders
					// becomes select * from "Orders".
					strCommandText="select * from \"" + strCommandText + "\"";
					break;
			}

			if (objParameters.Count == 0) 
			{
				// Callers decode these bytes with Encoding.UTF8, so every character of the text
				// round-trips.
				return Encoding.UTF8.GetBytes(strCommandText);                
			}

			
			object[] parameterValues=new object[objParameters.Count];

			for (int i = 0; i < objParameters.Count; i++) 
			{
                // Renames the parameter in the collection itself, so ":id" stays "id" after this
                // call.
                if (objParameters[i].ParameterName.StartsWith(":"))
                {
                    objParameters[i].ParameterName = objParameters[i].ParameterName.Substring(1, objParameters[i].ParameterName.Length - 1);
                }
				NxParameter param = objParameters[i];
				// Null and DBNull both go through ConvertDotNetNull and are flagged as null in
				// SetParameter.
				if (param.Value == null ) 
				{
					parameterValues[i]=NxTypeConverter.ConvertDotNetNull();
				}
				else if (System.DBNull.Value == param.Value)
				{
					parameterValues[i]=NxTypeConverter.ConvertDotNetNull();
				} 
				else 
				{
					 parameterValues[i] = NxTypeConverter.ConvertDotNetValue(param.Value,param.DbType,objCulture,false);
				}
				// Sends the name, the DbType as a byte, and the converted length and value; each
				// entry of parameterValues is treated as a ConversionResult.
				m_connection.NxDatasetProxy.SetParameter(anxStatementID,param.ParameterName,(byte)param.DbType,((ConversionResult) parameterValues[i]).Length,((ConversionResult) parameterValues[i]).Value,param.Value==null || param.Value==System.DBNull.Value);

				// Placeholders are matched in collection order. "where a = ? and b = ?" with p1
				// and p2 becomes "where a = :p1 and b = :p2". A "?" at position 0 is not replaced,
				// because only index > 0 is handled.
				int index = strCommandText.IndexOf("?");
				if (index > 0) {
					strCommandText = strCommandText.Remove(index,1);
					strCommandText = strCommandText.Insert(index,":" + param.ParameterName);			
				}

            }

            return Encoding.UTF8.GetBytes(strCommandText);
		}
 
		private int InternalExecuteNonQuery(CommandBehavior behavior)
        {            
            NxDataset objDataSet = null;
            long nxStatementID=0;
            m_connection.NxDatasetProxy.CreateStatement(out nxStatementID);
             
            try 
			{

				byte[] arrBytes = ProcessParams(nxStatementID,this.StatementText,m_parameters,m_objCultureInfo,behavior);

				string strCommandText = System.Text.Encoding.UTF8.GetString(arrBytes, 0, arrBytes.Length);

				objDataSet=null;
                // m_parameters is passed by ref, so after Execute the field holds whatever
                // collection the proxy leaves in it.
                m_connection.NxDatasetProxy.Execute(nxStatementID, 
                    strCommandText,
                    CommandTimeout, 
                    out objDataSet, 
                    m_FetchBlobs, 
                    fInitialBufferSize,
                    ref m_parameters,
                    m_connection,behavior);

				// Marks the statement as handed to Execute before the finally block runs.
				nxStatementID=-1;

				if (objDataSet != null)
				{
					// Without a returned dataset the result is 0, not -1.
					return objDataSet.RecordsAffected;
				}
				else
					return 0;
            }
            finally 
			{
                if (objDataSet != null)
                    objDataSet.Close();

				m_connection.NxDatasetProxy.FreeStatement(nxStatementID);
			}
        }

	
        private NxDataReader InternalExecuteReader(CommandBehavior behavior)
        {
            CheckStateOpen();

			// Runs before StatementText is read for the ProcessParams argument, so that argument
			// already carries any SET prefix.
			PrepareSchema();

            NxDataset nxReturnObj;
            long nxStatementID = CreateStatementID();
            try 
			{

				byte[] arrBytes = ProcessParams(nxStatementID,this.StatementText,m_parameters,m_objCultureInfo,behavior);

				string strCommandText = Encoding.UTF8.GetString(arrBytes, 0, arrBytes.Length);

				nxReturnObj=null;
                m_connection.NxDatasetProxy.Execute(nxStatementID, strCommandText, CommandTimeout, out nxReturnObj, m_FetchBlobs, fInitialBufferSize,ref m_parameters,m_connection,behavior);

                nxStatementID = -1;

                // With CloseConnection, the reader also gets the connection; the dataset is not
                // closed here because the reader takes it over.
                if(behavior.HasFlag(CommandBehavior.CloseConnection))
                    return new NxDataReader(nxReturnObj,m_connection);
                else
                    return new NxDataReader(nxReturnObj);
            }
            finally 
			{
                // Frees the statement only when Execute did not complete; after success the ID is
                // -1 and is skipped.
                FreeStatementID(nxStatementID);
            }
        }



	    private object InternalExecuteScalar(CommandBehavior behavior)
        {
            CheckStateOpen();

            object returnVal=null;
            NxDataset nxReturnObj = null;
			PrepareSchema();
            long nxStatementID = CreateStatementID();

            try 
			{
				byte[] arrBytes = ProcessParams(nxStatementID,this.StatementText,m_parameters,m_objCultureInfo,behavior);

				string strCommandText = Encoding.UTF8.GetString(arrBytes, 0, arrBytes.Length);


				m_connection.NxDatasetProxy.Execute(nxStatementID, strCommandText, CommandTimeout, out nxReturnObj, m_FetchBlobs, fInitialBufferSize,  ref m_parameters,m_connection,behavior);

                nxStatementID = -1;

				if (nxReturnObj != null)
				{
	                // Returns the first column from the dataset's current position; an empty
	                // result yields null, not DBNull.
	                if (nxReturnObj.RecordCount != 0)
						returnVal=nxReturnObj.ColumnValue(0);
				}
            }
            finally 
			{
                if (nxReturnObj != null)
                    nxReturnObj.Close();

                FreeStatementID(nxStatementID);			
            }

            return returnVal;

        }
		#endregion
     }
}

/*
 * Stores ASP.NET Web Parts personalization data as byte blobs in a personalization table, reached
 * through NxConnection and NxCommand. Initialize reads the connection string name and application
 * name from the provider configuration and loads the resolved connection string into the shared
 * connectionParams builder. The load, save and reset methods each open their own connection from
 * connectionParams and select rows by user name, path and application name, where a shared row has
 * a NULL username. Initialize must run before these methods, since they rely on connectionParams
 * and m_ApplicationName.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using System.Configuration;
using ZenlaRio.ADOProvider;
using System.Collections.Specialized;
using System.Configuration.Provider;
using ZenlaRio.ADOProvider.Providers;

namespace ZenlaRio.ADOProvider.Providers
{
    public class NxPersonalizationProvider : PersonalizationProvider
    {
        /// <summary>
        /// Filled only by Initialize, then used by every blob method to open a new connection.
        /// </summary>
        private NxDbConnectionStringBuilder connectionParams = new NxDbConnectionStringBuilder();
        private string m_ApplicationName;
        private string m_ConnectionStringName;

        public override string ApplicationName
        {
            get { return m_ApplicationName; }
            set { m_ApplicationName = value; }
        }

        /// <summary>
        /// Setting this after Initialize does not change connectionParams, because the connection
        /// string is resolved only inside Initialize.
        /// </summary>
        public string ConnectionStringName
        {
            get { return m_ConnectionStringName; }
            set { m_ConnectionStringName = value; }
        }

        #region nx-specific

        /// <summary>
        /// Each recognized key is removed from config after it is read, so that the final check can
        /// report any key left over as unrecognized.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // Verify that config isn't null
            if (config == null)
                throw new ArgumentNullException("config");

            // A null or empty provider name falls back to the class name before it reaches the
            // base initializer.
            if(string.IsNullOrEmpty(name))
                name = "NxPersonalizationProvider";
            
            // Assign the provider a default description if one is not specified.
            if(string.IsNullOrEmpty(config["description"]))
            {
               // NameValueCollection.Add appends to an existing key's values instead of replacing
               // them, so the empty entry is removed first to leave one clean value.
               config.Remove("description");
               config.Add("description", "Simple Nx personalization provider");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);

            // Both connectionStringName and applicationName are required; an empty value fails the
            // same way as a missing one.
            if (string.IsNullOrEmpty(config["connectionStringName"]))
                throw new ProviderException("ConnectionStringName property has not been specified");

            m_ConnectionStringName = config["connectionStringName"];
            config.Remove("connectionStringName");
     
            if (string.IsNullOrEmpty(config["applicationName"]))
                throw new ProviderException("applicationName property has not been specified");

            m_ApplicationName = config["applicationName"];
            config.Remove("applicationName");

            // The ConnectionStrings indexer returns null for an unknown name, which the next check
            // turns into a ProviderException.
            ConnectionStringSettings ConnectionStringSettings = ConfigurationManager.ConnectionStrings[m_ConnectionStringName];

            // A string made only of whitespace trims to "" and is rejected like a missing one.
            if (ConnectionStringSettings == null || ConnectionStringSettings.ConnectionString.Trim() == "")
                throw new ProviderException("Connection string cannot be blank.");

            connectionParams.ConnectionString = ConnectionStringSettings.ConnectionString;            
	
            // Only the first remaining key is reported, and a key with an empty name does not
            // raise an error.
            if (config.Count > 0)
            {
               string attribUnrecognized = config.GetKey(0);
               if (!String.IsNullOrEmpty(attribUnrecognized))
                   throw new ProviderException("Unrecognized attribute: " + attribUnrecognized);
            }
        }

        /// <summary>
        /// Both out blobs are cleared first, so a scope with no stored row comes back as null.
        /// </summary>
        protected override void LoadPersonalizationBlobs(WebPartManager webPartManager, string path, string userName, ref byte[] sharedDataBlob, ref byte[] userDataBlob)
        {
            sharedDataBlob = null;
            userDataBlob = null;
            object SharedDataBlobObj = null;
            object UserDataBlobObj = null;
            string sqlUserScoped = null;
            string sqlSharedScoped = null;

            NxConnection cnn = new NxConnection(connectionParams);
            try
            {
                cnn.Open();
                sqlUserScoped = "SELECT personalizationblob FROM personalization" + Environment.NewLine +
                "WHERE username = :username AND " + Environment.NewLine +
                "path = :path AND " + Environment.NewLine +
                "applicationname = :applicationname;";

                sqlSharedScoped = "SELECT personalizationblob FROM personalization" + Environment.NewLine +
                "WHERE username IS NULL AND " + Environment.NewLine +
                "path = :path AND " + Environment.NewLine +
                "applicationname = :applicationname;";

                // One command object runs both queries. The user-scoped query binds an empty
                // string when the user name is null, so it matches rows whose username is '' and
                // not NULL ones.
                NxCommand cmdGetState = new NxCommand(sqlUserScoped, cnn);
                cmdGetState.Parameters.Add(":username", userName ?? string.Empty);
                cmdGetState.Parameters.Add(":path", path ?? string.Empty);
                cmdGetState.Parameters.Add(":applicationname", m_ApplicationName ?? string.Empty);
                UserDataBlobObj = cmdGetState.ExecuteScalar();

                cmdGetState.CommandText = sqlSharedScoped;
                // The shared query has no :username placeholder, so the old parameters are cleared
                // before it is rebound.
                cmdGetState.Parameters.Clear();
                cmdGetState.Parameters.Add(":path", path ?? string.Empty);
                cmdGetState.Parameters.Add(":applicationname", m_ApplicationName ?? string.Empty);
                SharedDataBlobObj = cmdGetState.ExecuteScalar();

                // ExecuteScalar yields null when no row matches; only a non-null result is cast to
                // the byte array.
                if (SharedDataBlobObj != null)
                    sharedDataBlob = (byte[])SharedDataBlobObj;

                if (UserDataBlobObj != null)
                    userDataBlob = (byte[])UserDataBlobObj;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The connection is closed in finally whether the queries succeed or throw.
                cnn.Close();
            }
        }

        /// <summary>
        /// Deletes only the row matching this exact user, path and application. Other users' rows
        /// and shared rows are left alone; a null user name deletes the shared row, whose username
        /// is NULL.
        /// </summary>
        protected override void ResetPersonalizationBlob(WebPartManager webPartManager, string path, string userName)
        {
            NxConnection cnn = new NxConnection(connectionParams);

            try
            {
                string sql = "DELETE FROM personalization WHERE COALESCE(username, '') = :username AND path = :path AND applicationname = :applicationname;";
                cnn.Open();
                NxCommand cmdDeletePersonalization = new NxCommand(sql, cnn);
                cmdDeletePersonalization.Parameters.Add(":username", userName ?? string.Empty);
                cmdDeletePersonalization.Parameters.Add(":path", path ?? string.Empty);
                cmdDeletePersonalization.Parameters.Add(":applicationname", m_ApplicationName ?? string.Empty);
                // The number of deleted rows is not checked, so resetting a scope with no stored
                // row simply deletes nothing.
                cmdDeletePersonalization.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                cnn.Close();
            }
        }

        /// <summary>
        /// Writes by upsert. A COUNT query decides whether an UPDATE of the existing row or an
        /// INSERT of a new one follows, both on the same open connection.
        /// </summary>
        protected override void SavePersonalizationBlob(WebPartManager webPartManager, string path, string userName, byte[] dataBlob)
        {
            NxConnection cnn = new NxConnection(connectionParams);

            try
            {
                cnn.Open(); 
                // A shared row has a NULL username, which COALESCE compares as the empty string
                // bound for a null user name.
                NxCommand cmdCount = new NxCommand("SELECT COUNT(*) FROM personalization WHERE COALESCE(username, '') = :username AND path = :path and applicationname = :applicationname;", cnn);
                cmdCount.Parameters.Add(":username", userName ?? string.Empty);
                cmdCount.Parameters.Add(":path", path ?? string.Empty);
                cmdCount.Parameters.Add(":applicationname", m_ApplicationName ?? string.Empty);
                // The scalar count is turned into text and parsed. For example, a result of 1
                // parses to 1 and takes the UPDATE branch, while 0 takes the INSERT branch.
                if (Int32.Parse(cmdCount.ExecuteScalar().ToString()) > 0)
                {
                    cmdCount = new NxCommand(@"UPDATE personalization SET personalizationblob = :personalizationblob
                    WHERE COALESCE(username, '') = :username AND 
                    applicationname = :applicationname AND 
                    path = :path;", cnn);
                    cmdCount.Parameters.Add(":personalizationblob", dataBlob);
                    // The user name is matched as in the count query. The other values are bound
                    // without the empty-string fallback.
                    cmdCount.Parameters.Add(":username", userName ?? string.Empty);
                    cmdCount.Parameters.Add(":applicationname", m_ApplicationName);
                    cmdCount.Parameters.Add(":path", path);
                }
                else
                {
                    cmdCount = new NxCommand(@"INSERT INTO personalization (username,path,applicationname,personalizationblob) 
                            VALUES (:username,:path,:applicationname,:personalizationblob);", cnn);                    
                    // Unlike the count and update, the insert binds the values as given, so a null
                    // user name, path or application name is passed as null rather than replaced
                    // by the empty string.
                    cmdCount.Parameters.Add(":username", userName);
                    cmdCount.Parameters.Add(":path", path);
                    cmdCount.Parameters.Add(":applicationname", m_ApplicationName);
                    cmdCount.Parameters.Add(":personalizationblob", dataBlob);
                }
                // Whichever command the branch built is the one executed here.
                cmdCount.ExecuteNonQuery();
            }
            finally
            {
                cnn.Close();
            }
        }

        /// <summary>
        /// The state query and bulk reset overrides each throw NotSupportedException, so only the
        /// per-path load, save and reset work through this provider.
        /// </summary>
        public override PersonalizationStateInfoCollection FindState(PersonalizationScope scope, PersonalizationStateQuery query, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override int GetCountOfState(PersonalizationScope scope, PersonalizationStateQuery query)
        {
            throw new NotSupportedException();
        }

        public override int ResetState(PersonalizationScope scope, string[] paths, string[] usernames)
        {
            throw new NotSupportedException();
        }

        public override int ResetUserState(string path, DateTime userInactiveSinceDate)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}

using System;
using System.Data.Services;
using System.Data.Services.Common;
using System.ServiceModel.Web;
using System.Data.Common;
using System.Diagnostics;

using ZenlaRio.InterOp.Base;
using ZenlaRio.DB;


namespace ZenlaRio.InterOp.OData.Demo {
    /// <summary>
    /// This is a sample that can be used as a starting point to expose an OData interface over a ZenlaRio server.
    /// </summary>
    public class SimpleDemo : nxBaseServerLink {

        private DataServiceHost host = null;

        public SimpleDemo(): base() {

        }


        /// <summary>
        /// Start the service on the configured port (8085 by default); the dummy is ignored.
        /// </summary>
        public override int Start(int dummy) {
            Debug.WriteLine("Start");
            // A second Start while the host is open returns -1 and leaves the running host
            // untouched.
            if (host != null)
                return -1;

            var settings = new DbConnectionStringBuilder();
            // Settings separate pairs with '|'; they become ';' so the builder can parse them,
            // e.g. "Port=9000|X=1" gives port 9000.
            settings.ConnectionString = fSettings.Replace('|', ';');

            var port = "8085";
            if (settings.ContainsKey("Port"))
                port = settings["Port"].ToString();

            var url = "http://localhost:" + port;
            Uri[] uri = { new Uri(url) };
            var serviceType = typeof(CustomerDataService);
            host = new DataServiceHost(serviceType, uri);
            try {
                host.Open();
            } catch {
                // A host that did not open is dropped, so a later Start tries again.
                host.Abort();
                host = null;
                throw;
            }

            return 0;
        }


        public override int Stop(int dummy) {
            if (host == null)
                return -1;
            host.Close();
            // Clearing the host lets a later Start open a fresh one.
            host = null;
            return 0;
            
        }
    }
}

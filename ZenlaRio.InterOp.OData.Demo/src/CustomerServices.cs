/*
 * Serves a fixed in-memory list of three customers as a read-only OData feed, with
 * CustomerService's IQueryable property exposed as the Customers entity set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Services;

namespace ZenlaRio.InterOp.OData.Demo {
    public class CustomerDataService : DataService<CustomerService> {
        public static void InitializeService(IDataServiceConfiguration config) {
            // The "*" wildcard grants read rights to every entity set; sets without a rule stay
            // hidden.
            config.SetEntitySetAccessRule("*", EntitySetRights.AllRead);
        }
    }

    public class CustomerService
    {
        private List<Customer> _List = new List<Customer>();

        public CustomerService()
        {
            _List.Add(new Customer { ID = 1, Code = "BLAH", Name = "Blah" });
            _List.Add(new Customer { ID = 2, Code = "Bob", Name = "Bob's Hardware" });
            _List.Add(new Customer { ID = 3, Code = "Bill", Name = "Bills Fishmongers" });
        }

        public IQueryable<Customer> Customers
        {
            get
            {
                // Wrapping the list lets the service apply OData query options in memory.
                return _List.AsQueryable();
            }
        }
    }
}

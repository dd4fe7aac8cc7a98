using System.Data.Services.Common;

namespace ZenlaRio.InterOp.OData.Demo {
    /// <summary>
    /// One entry of the sample feed's Customers set, keyed by ID.
    /// </summary>
    [DataServiceKey("ID")]
    public class Customer {
        public int ID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}

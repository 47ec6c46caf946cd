// Stand-in for the Clients.Orders.Livestate library: request and result of SetSections.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Clients.Orders.Livestate.Models
{
    /// <summary>
    /// Sections to upsert, by section key (e.g. "order.core").
    /// </summary>
    public class SetOrderSectionsModel
    {
        public Dictionary<string, JToken> Sections { get; set; }
    }

    /// <summary>
    /// Answer to SetSections.
    /// </summary>
    public class SetOrderSectionsResult
    {
        public bool Accepted { get; set; }
        public IList<string> TouchedSectionKeys { get; set; }

        /// <summary>The service's canonical order id.</summary>
        public string OrderId { get; set; }
    }
}

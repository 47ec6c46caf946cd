// Stand-in for the Clients.Orders.Livestate library (client of the livestate-order service).
namespace Clients.Orders.Livestate
{
    /// <summary>
    /// Where the livestate-order service is.
    /// </summary>
    public class OrdersLivestateClientOptions
    {
        /// <summary>Base address, e.g. http://127.0.0.1:5100.</summary>
        public string Server { get; set; }
    }
}

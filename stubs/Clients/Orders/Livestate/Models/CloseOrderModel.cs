// Stand-in for the Clients.Orders.Livestate library: request and result of CloseOrder.
using System;

namespace Clients.Orders.Livestate.Models
{
    /// <summary>
    /// Close request.
    /// </summary>
    public class CloseOrderModel
    {
        /// <summary>Close time, UTC.</summary>
        public DateTime? ClosedAt { get; set; }
    }

    /// <summary>
    /// Answer to CloseOrder.
    /// </summary>
    public class CloseOrderResult
    {
        public bool Closed { get; set; }
        public DateTime? ClosedAt { get; set; }
    }
}

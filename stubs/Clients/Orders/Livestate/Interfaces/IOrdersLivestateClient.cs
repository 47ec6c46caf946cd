// Stand-in for the Clients.Orders.Livestate library (client of the livestate-order service).
using System.Threading.Tasks;
using Clients.Orders.Livestate.Models;

namespace Clients.Orders.Livestate.Interfaces
{
    /// <summary>
    /// Calls of the livestate-order service. Failures come back as null / false, never as exceptions.
    /// </summary>
    public interface IOrdersLivestateClient
    {
        /// <summary>Upserts the given sections of the order; null on failure.</summary>
        Task<SetOrderSectionsResult> SetSectionsAsync(string orderRef, SetOrderSectionsModel model, string correlationId, int timeoutSeconds);

        /// <summary>Marks the order closed; null on failure.</summary>
        Task<CloseOrderResult> CloseOrderAsync(string orderRef, CloseOrderModel model, string correlationId, int timeoutSeconds);

        /// <summary>Registers another key the order can be found by; false on failure.</summary>
        Task<bool> RegisterAlternativeKeyAsync(string orderRef, string alternativeKey, string correlationId, int timeoutSeconds);
    }
}

using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Order-bound external data and terminal-wide custom data kept by the host.
    /// </summary>
    public interface IExternalDataService
    {
        /// <summary>The value stored under the key on the order, or null when there is none.</summary>
        string TryGetOrderExternalData(string key, IOrder order);

        /// <summary>
        /// Writes the value on the given order instance. Entity-modified and in-use exceptions of
        /// the host reach the caller, who re-reads and retries.
        /// </summary>
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options);

        /// <summary>Terminal-wide value by key; null or empty when absent.</summary>
        string TryGetCustomData(string key);

        /// <summary>Stores a terminal-wide value by key.</summary>
        void SetCustomData(string key, string value);
    }
}

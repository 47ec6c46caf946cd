using System;

namespace Plugin.Sdk.Models.CacheOptions
{
    /// <summary>How an order external-data value is written and how long the SDK remembers it.</summary>
    public class ExternalDataCacheOptions
    {
        /// <summary>Whether the value is public (visible to other terminals and the office).</summary>
        public bool IsPublic { get; set; }

        /// <summary>Rewrite the value as private once the order is closed.</summary>
        public bool SwitchPublicToPrivateWhenOrderClosed { get; set; }

        /// <summary>Kind of cache entry (carried, not interpreted).</summary>
        public CacheType CacheType { get; set; }

        /// <summary>How long the written value is remembered.</summary>
        public CacheExpirationOptions ExpirationOptions { get; set; }
    }

    /// <summary>Expiration of a remembered value.</summary>
    public class CacheExpirationOptions
    {
        /// <summary>Each use extends the expiration.</summary>
        public bool UseSlidingExpiration { get; set; }

        /// <summary>Lifetime of the entry.</summary>
        public TimeSpan CacheExpiration { get; set; }
    }

    /// <summary>Kind of cache entry.</summary>
    public enum CacheType
    {
        Sliding
    }
}

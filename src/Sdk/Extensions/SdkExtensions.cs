using System;
using Serilog;

namespace Plugin.Sdk.Extensions
{
    /// <summary>
    /// Small helpers used across the plug-in.
    /// </summary>
    public static class SdkExtensions
    {
        /// <summary>Property that marks an event to be left out of error reporting.</summary>
        public const string WithoutSentryProperty = "WithoutSentry";

        /// <summary>The given number of minutes.</summary>
        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);

        /// <summary>The given number of hours.</summary>
        public static TimeSpan Hours(this int value) => TimeSpan.FromHours(value);

        /// <summary>
        /// A logger whose events are marked to be left out of error reporting; they still reach the
        /// ordinary sinks.
        /// </summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext(WithoutSentryProperty, true);
    }
}

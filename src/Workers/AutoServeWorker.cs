/*
 * Calls IAutoServeService.CheckAndExecuteAutoServe on a one-minute BaseWorker timer. The
 * constructor calls Start itself, so building the instance through the container is enough to
 * begin the ticks.
 */
using System;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Awesome.Worker.Base;
using Serilog;

// ReSharper disable once CheckNamespace

namespace Plugin.App.Workers
{
    [Precreation]
    public class AutoServeWorker : BaseWorker
    {
        private readonly IAutoServeService _autoServeService;

        // ReSharper disable once SuggestBaseTypeForParameter
        public AutoServeWorker(ILogger logger, IAutoServeService autoServeService)
            : base(nameof(AutoServeWorker), TimeSpan.FromMinutes(1), logger)
        {
            _autoServeService = autoServeService;
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                _autoServeService.CheckAndExecuteAutoServe();
            }
            catch (Exception ex)
            {
                // The exception is logged with its own message and kept inside Elapsed, so it does
                // not escape the timer callback.
                Logger.Error(ex, ex.Message);
            }
        }
    }
}

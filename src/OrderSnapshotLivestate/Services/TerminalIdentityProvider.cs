/*
 * Returns the host terminal's id from IOperationService, or Guid.Empty when there is no host
 * terminal, which MainTerminalGuard treats as undetermined.
 */
using System;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    public sealed class TerminalIdentityProvider : ITerminalIdentityProvider
    {
        private readonly IOperationService _operationService;

        public TerminalIdentityProvider(IOperationService operationService)
        {
            _operationService = operationService;
        }

        public Guid GetCurrentTerminalId()
        {
            return _operationService.GetHostTerminal()?.Id ?? Guid.Empty;
        }
    }
}

/*
 * Decides whether this terminal should subscribe to order changes. It compares the host terminal
 * group's main terminal with the current terminal id from ITerminalIdentityProvider and returns
 * true only when the two ids match. Each outcome is logged with both ids and the group's id and
 * name. The log is a warning when either side cannot be determined, and information otherwise.
 */
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    public sealed class MainTerminalGuard : IMainTerminalGuard
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly ITerminalIdentityProvider _terminalIdentityProvider;

        public MainTerminalGuard(
            ILogger logger,
            IOperationService operationService,
            ITerminalIdentityProvider terminalIdentityProvider)
        {
            _logger = logger;
            _operationService = operationService;
            _terminalIdentityProvider = terminalIdentityProvider;
        }

        /// <summary>
        /// There are two ways to get false: something is missing, or the ids differ. As a result,
        /// within a group only the main terminal gets true.
        /// </summary>
        public bool ShouldSubscribe()
        {
            var hostTerminalsGroup = _operationService.GetHostTerminalsGroup();
            var currentTerminalId = _terminalIdentityProvider.GetCurrentTerminalId();

            // TerminalIdentityProvider returns Guid.Empty when there is no host terminal, so an
            // empty id is treated the same as a missing main terminal.
            if (hostTerminalsGroup == null ||
                hostTerminalsGroup.MainTerminal == null ||
                currentTerminalId == System.Guid.Empty)
            {
                // The arguments use null-conditional access because the group or its main terminal
                // may be null in this branch, and missing values are logged as null.
                _logger.Warning(
                    "Не удалось определить MainTerminal или CurrentTerminal. Подписка на изменения заказов не выполнена. CurrentTerminalId={CurrentTerminalId}, MainTerminalId={MainTerminalId}, TerminalGroupId={TerminalGroupId}, TerminalGroupName={TerminalGroupName}",
                    currentTerminalId,
                    hostTerminalsGroup?.MainTerminal?.Id,
                    hostTerminalsGroup?.Id,
                    hostTerminalsGroup?.Name);

                return false;
            }

            // MainTerminal cannot be null here because the check above has already returned in
            // that case.
            if (hostTerminalsGroup.MainTerminal.Id != currentTerminalId)
            {
                _logger.Information(
                    "Подписка на изменения заказов не выполнена намеренно: текущий терминал не является MainTerminal терминальной группы. CurrentTerminalId={CurrentTerminalId}, MainTerminalId={MainTerminalId}, TerminalGroupId={TerminalGroupId}, TerminalGroupName={TerminalGroupName}",
                    currentTerminalId,
                    hostTerminalsGroup.MainTerminal.Id,
                    hostTerminalsGroup.Id,
                    hostTerminalsGroup.Name);

                return false;
            }

            _logger.Information(
                "Подписка на изменения заказов разрешена: текущий терминал является MainTerminal. CurrentTerminalId={CurrentTerminalId}, MainTerminalId={MainTerminalId}, TerminalGroupId={TerminalGroupId}, TerminalGroupName={TerminalGroupName}",
                currentTerminalId,
                hostTerminalsGroup.MainTerminal.Id,
                hostTerminalsGroup.Id,
                hostTerminalsGroup.Name);

            return true;
        }
    }
}

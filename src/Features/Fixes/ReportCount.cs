/*
 * On the host, before the night report is checked, compares the player count the report waits on
 * with the number connected now. When ReportRoll.ShouldResend agrees, it sends the connected count
 * through the report's RPC. It returns quietly for clients, a null or dead report, or no network
 * manager.
 */
namespace Overtime.Features.Fixes;

using Fusion;
using Overtime.Core;
using Overtime.Logic;

internal sealed class ReportCount {
    private readonly ModuleLog _log = Log.For("Fixes");

    /// <param name="report">
    /// The host's night report.
    /// </param>
    public void BeforeCheck(EndOfDayReport report) {
        if (report == null || !GameRefs.IsHost || !GameRefs.IsLive(report)) {
            return;
        }

        FusionNetworkManager network = FusionNetworkManager.Instance;
        if (network == null) {
            return;
        }

        int connected = network.GetPlayerConnectedCount(default(PlayerRef));

        if (!ReportRoll.ShouldResend(report.playerCount, connected, report.amountOfCompletions)) {
            return;
        }

        this._log.Info(
            "the report was waiting on " + report.playerCount + " of you and there are " + connected + " left, " +
            "so the count went out again");
        report.Rpc_UpdatePlayerCount(connected);
    }
}

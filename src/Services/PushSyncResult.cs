using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Services
{
    /// <summary>
    /// Result of a push-sync pass.
    /// </summary>
    public record PushSyncResult(int BroodstockSynced, int SeedProductionSynced, int Failed);
}

/*
 * Both methods do nothing and return null instead of a task. CheckRights and CheckRightsUserId
 * discard the returned task, so that null is never awaited there.
 */
using System.Threading.Tasks;
using ValnoVo.Interfaces;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;

namespace ValnoVo.Clients.MonitoringClient
{
    /// <summary>
    /// Заглушка для работы без монитора
    /// </summary>
    public class DummyMonitoringSender : IMonitoringSender
    {
        public Task SendCheckRightsAsync(Permit permit, Alert alert, Padlock lck)
        {
            return null;
        }

        public Task SendCheckRightsUserIdAsync(Permit permit, AlertUserID alert, Padlock lck)
        {        
            return null;
        }
    }
}

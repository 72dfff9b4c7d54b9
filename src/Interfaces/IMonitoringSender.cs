/*
 * Asynchronous contract for reporting rights-check results, in Alert-only and user-id forms, with
 * the matched service record.
 */
using System.Threading.Tasks;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;

namespace ValnoVo.Interfaces
{
    public interface IMonitoringSender
    {
        Task SendCheckRightsAsync(Permit permit, Alert alert, Padlock lck);
        Task SendCheckRightsUserIdAsync(Permit permit, AlertUserID alert, Padlock lck);
    }
}

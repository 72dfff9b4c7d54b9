/*
 * Holds the permit, user-id alert and padlock that SendCheckRightsUserIdAsync receives for one
 * check.
 */
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;

namespace ValnoVo.Clients.MonitoringClient.Models
{
    public class CheckRightsUserId
    {
        public Permit permit { get; set; }
        public AlertUserID alert { get; set; }
        public Padlock lck { get; set; }
    }
}

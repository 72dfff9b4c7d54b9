/*
 * Holds the permit, alert and padlock that SendCheckRightsAsync receives for one check.
 */
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;

namespace ValnoVo.Clients.MonitoringClient.Models
{
    public class CheckRights
    {
        public Permit permit { get; set; }
        public Alert alert { get; set; }
        public Padlock lck { get; set; }
    }
}

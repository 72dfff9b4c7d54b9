/*
 * Carries the roles found by a lookup of several codes, with an alert describing the outcome.
 */
using System.Collections.Generic;
using GARDELIANeedStuff;

namespace ValnoVo.AdmissionTools.Entities.Responses
{
    public class FindRolesResponse
    {
        public List<Role> Roles { get; set; }
        public Alert Alert { get; set; }
    }
}

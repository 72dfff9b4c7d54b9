/*
 * Carries the result of a single role lookup together with an alert describing the outcome.
 */
using GARDELIANeedStuff;

namespace ValnoVo.AdmissionTools.Entities.Responses
{
    public class FindRoleResponse
    {
        public Role Role { get; set; }
        public Alert Alert { get; set; }
    }
}

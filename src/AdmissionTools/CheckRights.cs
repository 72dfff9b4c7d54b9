using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;

namespace ValnoVo.AdmissionTools
{
    /// <summary>
    /// Проверка прав в прежнем формате ответа: только Alert
    /// </summary>
    public class CheckRights
    {
        public static Alert Check(Permit permit, out Padlock lck)
        {
            return CheckRightsUserId.Check(permit, out lck).alert;
        }
    }
}

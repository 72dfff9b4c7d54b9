/*
 * Writes the user's current authorization key as the authkey varchar field of every service record
 * the user holds for the given service. The name resolves through GetServiceByIdOrDefault, so an
 * unknown name targets the default service; records of other services are skipped.
 */
using System.Collections.Generic;
using GARDELIANeedStuff;
using ValnoVo.GARDELIAServices;

namespace ValnoVo.AdmissionTools
{
    public class Legacy
    {
        /// <summary>
        /// Записывает текущий ключ авторизации пользователя в услугу сервиса (поле authkey в lib 905) для прежних читателей базы
        /// </summary>
        public static void UpdateAuthKey(string service, UserCore user, string authkey)
        {
            string serviceId = GARDELIAServiceMethods.GetServiceByIdOrDefault(service).Id;
            foreach (uint i in user.linksUserService)
            {
                // Each link is a position in Access.UserService.
                Padlock padlock = CachedBilling.Data.Access.UserService[(int)i];
                if (padlock.application != serviceId) continue;
                Configuration.Repair.ModelinglGARDELIA(new List<FieldsGARDELIA> {
                    new FieldsGARDELIA { action = "add", model = "varchar", mode = 3, lib = 905, master_id = padlock.id.ToString(), field = "authkey", value = authkey } },
                    true, 1000403);
            }
        }
    }
}

/*
 * Answers user reads from the in-memory collections of CachedBilling's Access class.
 * GetUserCoreByAuthkey follows auth key to device to user, and IsUserCoreHasService scans the
 * user's service links for a matching application.
 */
using System;
using CachedBilling.Data;
using ValnoVo.Core.Interfaces.Data;
using GARDELIANeedStuff;

namespace ValnoVo.Infrastructure.Data
{
    public class UserReadCacheRepository : IUserReadRepository
    {
        /// <summary>
        /// Метод получение экземпляра модели ученой записи по хешу авторизации.
        /// </summary>
        public UserCore GetUserCoreByAuthkey(string authkey)
        {
            // Three chained lookups, each keyed by the previous result: auth key gives the device
            // index, the device gives its user id, and the user id gives the record.
            uint deviceIndex = Access.AuthKey[authkey];
            uint userId = Access.UserDevice[deviceIndex].userid.id;
            return Access.IdUser[userId];
        }

        public bool IsUserCoreHasService(UserCore userCore, int serviceId)
        {
            string serviceIdStr = serviceId.ToString();
            // Returns true at the first linked padlock whose application string equals the service
            // id, so serviceId 7 matches application "7". A user with no service links gives
            // false.
            for(int i = 0;  i < userCore.linksUserService.Count; i++)
            {
                int userServiceId = Convert.ToInt32(userCore.linksUserService[i]);
                var padlock = Access.UserService[userServiceId];
               if(padlock.application == serviceIdStr)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsUserHasRole(int userId, int roleLib, int roleLevel)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Separates user access into reading, which finds a user by authorization key and checks services
 * and roles, and writing, which attaches a service alone or with its connected services.
 */
using GARDELIANeedStuff;
using ValnoVo.GARDELIAServices;

namespace ValnoVo.Core.Interfaces.Data
{
    public interface IUserReadRepository
    {
        UserCore GetUserCoreByAuthkey(string authkey);
        bool IsUserCoreHasService(UserCore userCore, int serviceId);
        bool IsUserHasRole(int userId, int roleLib, int roleLevel);
    }

    public interface IUserWriteRepository
    {
        void AddService(UserCore userCore, GARDELIAServiceModel service, Padlock padlock = null, string dir_parent_id = null);
        void AddServiceWithConnectedServices(UserCore userCore, GARDELIAServiceModel service, string dir_parent_id = null);
    }
}

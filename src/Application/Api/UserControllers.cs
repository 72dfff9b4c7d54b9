/*
 * Exposes adding a service by auth key as a static call that delegates to
 * AddServiceByAuthkeyUseCase. The repositories it passes sit in static fields set by the
 * constructor. An instance must therefore be constructed before the static method is called, and
 * the repositories of the most recently constructed instance are the ones used.
 */
using GARDELIANeedStuff.Responses.Billing;
using GARDELIANeedStuff.Requests.Billing;
using ValnoVo.Core.Interfaces.Data;
using GARDELIANeedStuff.Responses.Billing.User;
using GARDELIANeedStuff.Requests.Billing.User;
using GARDELIANeedStuff.Responses.Billing.Auth;
using GARDELIANeedStuff.Requests.Billing.Auth;

namespace ValnoVo.Application.Api
{
    public class UserControllers : BaseControllers
    {
        private static IUserReadRepository _userReadRepository;
        private static IUserWriteRepository _userWriteRepository;

        public UserControllers(IUserReadRepository userReadRepository, IUserWriteRepository userWriteRepository)
        {
            _userReadRepository = userReadRepository;
            _userWriteRepository = userWriteRepository;
        }

        public static ResponseAddServiceByAuthkey AddServiceByAuthkey(RequestAddServiceByAuthkey request)
        {
            return new Core.UseCases.User.AddServiceByAuthkeyUseCase(_userReadRepository, _userWriteRepository).Handle(request);
        }
    }
}

using UMKBNeedStuff.Responses.Billing;
using UMKBNeedStuff.Requests.Billing;
using ValnoVo.Core.Interfaces.Data;
using UMKBNeedStuff.Responses.Billing.User;
using UMKBNeedStuff.Requests.Billing.User;
using UMKBNeedStuff.Responses.Billing.Auth;
using UMKBNeedStuff.Responses.Alert;
using UMKBNeedStuff.Requests.Billing.Auth;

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

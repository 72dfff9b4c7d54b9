/*
 * Declares two single-method interfaces; each Handle takes its own request type and returns an
 * Alert.
 */
using GARDELIANeedStuff;
using GARDELIANeedStuff.Requests.Billing.Auth;

namespace ValnoVo.Core.Interfaces.Auth
{
    public interface IRegisterUserByUserUseCase
    {
        Alert Handle(RequestRegisterUserByUser request);
    }

    public interface IRegisterUserUseCase
    {
        Alert Handle(RequestRegistrationSend regpar);
    }
}

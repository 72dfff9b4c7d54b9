/*
 * Connects a service to the user identified by an auth key. The request is validated, the user is
 * looked up, a user who already has the service is rejected, and otherwise the write repository
 * adds the service together with its connected services. Every outcome, exceptions included, comes
 * back as an Alert inside the response rather than being thrown.
 */
using System;
using GARDELIANeedStuff;
using GARDELIANeedStuff.Requests.Billing.User;
using GARDELIANeedStuff.Responses.Billing.User;
using ValnoVo.Core.Interfaces.Data;
using ValnoVo.GARDELIAServices;
using ValnoVo.Templates;

namespace ValnoVo.Core.UseCases.User
{
    public class AddServiceByAuthkeyUseCase
    {
        IUserReadRepository _userReadRepository;
        IUserWriteRepository _userWriteRepository;
        public AddServiceByAuthkeyUseCase(
            IUserReadRepository userReadRepository,
            IUserWriteRepository userWriteRepository)
        {
            _userReadRepository = userReadRepository;
            _userWriteRepository = userWriteRepository;
        }

        public ResponseAddServiceByAuthkey Handle(RequestAddServiceByAuthkey request)
        {
            try
            {
                // Validate runs inside the outer try. A null request therefore raises a
                // NullReferenceException, which is turned into a CatchException alert.
                if (!Validate(request, out Alert alert))
                    return new ResponseAddServiceByAuthkey
                    {
                        Alert = alert
                    };
                // The resolved model is what gets added below, while the duplicate check uses the
                // raw request.Service id.
                var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(request.Service);

                UserCore userCore;
                try
                {
                    // Only KeyNotFoundException becomes the user-not-found bad request. Any other
                    // failure from the lookup falls through to the outer catch.
                    userCore = _userReadRepository.GetUserCoreByAuthkey(request.Authkey);
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    return new ResponseAddServiceByAuthkey
                    {
                        Alert = AlertTemplates.CustomBadRequest(
                            "Пользователь с таким authkey не найден")
                    };
                }

                if (_userReadRepository.IsUserCoreHasService(userCore, request.Service))
                {
                    const string message = "Пользователю уже подключен данный сервис";
                    return new ResponseAddServiceByAuthkey
                    {
                        Alert = AlertTemplates.CustomBadRequest(message)
                    };
                }
                // Reached only when the user does not yet have the requested service id.
                _userWriteRepository.AddServiceWithConnectedServices(
                    userCore, service);

                return new ResponseAddServiceByAuthkey
                {
                    Alert = AlertTemplates.CustomOK(
                        "Сервис успешно добавлен",
                        false)
                };
            }
            catch (Exception x)
            {
                return new ResponseAddServiceByAuthkey
                {
                    Alert = AlertTemplates.CatchException(x)
                };
            }
        }

        /// <summary>
        /// Checks run in order and only the first failure is reported: first a null or empty
        /// Authkey, then a Service id below 1, such as 0 or -5. On success alert is null and true
        /// is returned.
        /// </summary>
        private bool Validate(RequestAddServiceByAuthkey request, out Alert alert)
        {
            if (string.IsNullOrEmpty(request.Authkey))
                alert = AlertTemplates.CustomBadRequest(
                    "Поле authkey не может быть null");
            else if (request.Service < 1)
                alert = AlertTemplates.CustomBadRequest(
                    "Поле service не может быть меньше 1");
            else
            {
                alert = null;
                return true;
            }
            return false;
        }
    }
}

/*
 * Authenticates a user by email and password against the in-memory Access.LogUser table and, for a
 * known user, either issues a device-checked auth key for the requested service or starts
 * connecting that service. Handle checks its inputs, resolves the service, compares password
 * digests and then branches on whether the user already has the service. PrepareUserForNewService
 * queues billing field commands and, when needed, role commands, mails a verification key, submits
 * the commands, and only then marks the user core as pending with that key and timestamp.
 */
using CachedBilling.Data;
using ValnoVo.Core.Interfaces.Data;
using GARDELIANeedStuff.Requests.Billing.Auth;
using GARDELIANeedStuff.Responses.Billing.Auth;
using ValnoVo.AdmissionTools;
using ValnoVo.GARDELIAServices;
using MailTemplate = ValnoVo.Mail.Templates;
using ApiController = ValnoVo.Application.Api.UtilsControllers;
using System;
using System.Collections.Generic;
using GARDELIANeedStuff;
using ValnoVo.Core.Entities;

namespace ValnoVo.Core.UseCases.Auth
{
    public class AuthorizationUseCase
    {
        private IUserReadRepository _userReadRepository;

        public AuthorizationUseCase(IUserReadRepository userReadRepository)
        {
            _userReadRepository = userReadRepository;
        }

        public ResponseAuthorization Handle(RequestAuthorization request, Device device)
        {
            // Both null checks answer with a 400 alert instead of throwing, so the caller gets a
            // response object either way.
            if (request == null)
                return new ResponseAuthorization()
                {
                    Alert = new Alert()
                    {
                        code = "400",
                        level = "error",
                        message = "запрос не может быть null",
                        title = "Плохой запрос"
                    }
                };
            if (device == null)
                return new ResponseAuthorization()
                {
                    Alert = new Alert()
                    {
                        code = "400",
                        level = "error",
                        message = "device не может быть null",
                        title = "Плохой запрос"
                    }
                };

            var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(request.Service);
            //быстрая авторизация
            if (request.Email != null && Access.LogUser.TryGetValue(request.Email, out UserCore user))
            {
                // Only users present in Access.LogUser can log in here. A null email, an unknown
                // email and a wrong password all get the same BadLoginOrPassword alert with an
                // empty Authkey. The stored pass is compared with ApiController.GetMD5 of the
                // submitted password, so pass must hold that same form.
                if (user.pass == ApiController.GetMD5(request.Password))
                {
                    var hasService = AdmissionTools.Authorization.UserHasService(user, service);
                    //возвращаем ключ и проверяем устройство
                    if (hasService)
                    {
                        // DeviceCheck supplies both the alert and the key, and the key is written
                        // back through Legacy.UpdateAuthKey for the requested service id before it
                        // is returned.
                        AuthKey authorizationResult = AdmissionTools.Authorization.DeviceCheck(user, device, false);
                        AdmissionTools.Legacy.UpdateAuthKey(request.Service, user, authorizationResult.authkey);

                        return new ResponseAuthorization
                        {
                            Alert = authorizationResult.alert,
                            Authkey = authorizationResult.authkey
                        };
                    }
                    else
                    {
                        // A valid login without the service gets no key. It starts the connection
                        // flow with notifyPasswordDidntChange set to false, so the plain
                        // registration mail is used, and returns only that flow's alert.
                        var newServiceAlert = PrepareUserForNewService(
                            user, request.Email, service, false);
                        return new ResponseAuthorization
                        {
                            Alert = newServiceAlert
                        };
                    }
                }
                else
                    return new ResponseAuthorization
                    {
                        Authkey = "",
                        Alert = Templates.AlertTemplates.BadLoginOrPassword
                    };
            }
            else
                return new ResponseAuthorization
                {
                    Authkey = "",
                    Alert = Templates.AlertTemplates.BadLoginOrPassword
                };

        }

        /// <summary>
        /// userCore.userid.id must be set: it becomes master_id for every queued command and is
        /// cast to int for the role lookup.
        /// </summary>
        public Alert PrepareUserForNewService(UserCore userCore, string email,
            GARDELIAServiceModel service, bool notifyPasswordDidntChange)
        {
            var commands_gardelia_billing = new List<FieldsGARDELIA>();
            var master_id = userCore.userid.id.ToString();
            string full_user_name = $"{userCore.lastName} {userCore.firstName} {userCore.middleName}";

            // The six-character key has three uses: it is stored as verificationKey, sent in the
            // mail and kept in userCore.code.
            var key = ApiController.CreatePASS(6);
            commands_gardelia_billing.Add(new FieldsGARDELIA
            {
                action = "add",
                mode = 3,
                model = "varchar",
                lib = 902,
                master_id = master_id,
                field = "verificationKey",
                value = key
            });
            // One timestamp feeds both date_registration, as 24-hour yyyy-MM-dd HH:mm:ss text, and
            // userCore.dateTime, so the two stay equal.
            var date = DateTime.Now;
            var dateRegistration = date.ToString("yyyy-MM-dd HH:mm:ss");

            commands_gardelia_billing.Add(new FieldsGARDELIA
            {
                action = "add",
                mode = 3,
                model = "date",
                lib = 902,
                master_id = master_id,
                field = "date_registration",
                value = dateRegistration
            });

            if (Role.IsRoleRequired(service) && 
                !_userReadRepository.IsUserHasRole((int)userCore.userid.id, 
                    service.CodeData.Item1, service.CodeData.Item2))
            {
                // The two field commands are already queued, so countCommands is 3, the 1-based
                // position right after them. It goes to the connect-user call as text.
                var countCommands = commands_gardelia_billing.Count + 1;
                Role.PrepareModelingCreateRole(
                    ref commands_gardelia_billing,
                    service.CodeData.Item1,
                    service.CodeData.Item2,
                    full_user_name);
                Role.PrepareModelingConnectUserToRole(
                    ref commands_gardelia_billing,
                    service.CodeData.Item1.ToString(),
                    null,
                    countCommands.ToString(),
                    master_id, 
                    null);
            }

            // The check-monitor service is rebuilt with GARDELIA_URL and the ALIAS request type.
            // The commands are already built, so this swap changes only the model handed to the
            // mail templates.
            if(service.Name == "check-monitor")
                service = new GARDELIAServiceModel(
                    service.Id,
                    service.Name,
                    GARDELIAServiceMethods.GARDELIA_URL,
                    GARDELIAServiceModel.REQUEST_TYPE.ALIAS
                );

            // The mail goes out before anything is submitted. If its code is not "200", the 400
            // alert is returned, and neither the commands nor the user core changes take place.
            var sent =
                notifyPasswordDidntChange
                    ? new MailTemplate.RegistrationServiceNotifyPasswordDidntChange(service, key, email)
                        .Send(email)
                    : new MailTemplate.RegistrationService(service, key, email).Send(email);

            if (sent.code != "200")
                return new Alert
                {
                    code = "400",
                    title = "Bad Request",
                    message = "Формат указанный вами почты не поддерживается. Укажите действительный адрес электронной почты",
                    level = "error",
                    sticky = false
                };

            // The whole queued batch is submitted in one call, and only after a successful send.
            Configuration.Repair.ModelinglGARDELIA(commands_gardelia_billing, true, 1000403);

            // The user is marked pending last, so the flag, key and timestamp are set only for a
            // request whose mail and commands both went out.
            userCore.IsServicePending = true;
            userCore.code = key;
            userCore.dateTime = date;

            return new Alert
            {
                code = "200",
                title = "OK",
                message = "Адрес уже зарегистрирован. Заявка на подключение сервиса ожидает подтверждения. На ваш адрес отправлена ссылка для активации сервиса",
                level = "success",
                sticky = true
            };
        }
    }
}

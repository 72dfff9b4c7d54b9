/*
 * Handles account flows over two shared stores: the in-memory maps in CachedBilling.Data.Access
 * (LogUser keyed by login, IdUser keyed by user id, AuthKey mapping a key to an index in
 * UserDevice) and persistence through Configuration.Repair.ModelinglGARDELIA, which takes a list
 * of FieldsGARDELIA operations. Each method looks the user up in the cache, checks the request,
 * builds that operation list and returns an Alert or an alert-carrying result.
 * CreateNewConfirmEmail, Recovery, ResetPassword and RegistrationSend send their mail first and
 * only persist and update the cache when the mail result code is "200". The flows hand state to
 * each other: codes issued at registration or by CreateNewConfirmEmail are consumed by
 * ConfirmEmail, Recovery's code by ResetPassword, and keys issued by Authorization are read by
 * AuthExit and GenerateUserByAuthkey.
 */
using ValnoVo.Mail.Templates;
using System;
using System.Collections.Generic;
using GARDELIANeedStuff;
using ValnoVo.GARDELIAServices;
using ValnoVo.AdmissionTools;
using ValnoVo.AdmissionTools.Entities;

namespace ValnoVo.Application.Api
{
    /// <summary>
    /// Holds only static methods and no fields of its own; every piece of state they share lives in
    /// CachedBilling.Data.Access or in the persisted records.
    /// </summary>
    public class Auth
    {

        //Подтверждение регистрации
        public static GARDELIANeedStuff.Alert ConfirmEmail(ConfirmParameter regpar)
        {
            // The service resolved here decides below whether the service-connection step is
            // skipped (ByPassUserCheck) and is handed to the confirmation mail.
            var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(regpar.service);
            Alert response = null;
            DateTime dt = DateTime.Now;
            // The email is used as the key exactly as received, while CreateNewConfirmEmail and
            // Recovery lowercase it first, so a lookup only succeeds if the case matches the
            // stored login.
            if (CachedBilling.Data.Access.LogUser.TryGetValue(regpar.email, out var item))
            {
                // The non-empty test matters because a confirmed or expired entry has its code
                // reset to "", so an empty submitted code can never match and confirm an account.
                if (item.code != "" & item.code == regpar.code)
                {
                    // Age in days since item.dateTime, which registration and
                    // CreateNewConfirmEmail set when the code was issued. Example: a code issued
                    // 2.5 days ago gives 2.5 and confirms; one issued 3 days and 1 hour ago gives
                    // about 3.04 and takes the expiry branch.
                    double ds = dt.Subtract(item.dateTime).TotalDays;
                    if (ds < 3)
                    {
                        // Clearing the code makes the link single-use. Status 0 ends the
                        // unconfirmed state: CreateNewConfirmEmail only issues codes while status
                        // > 0, and RegistrationSend reads 10 as awaiting confirmation and 1 as a
                        // pending service.
                        item.code = "";
                        item.status = 0;
                        item.IsEmailConfirmed = true; item.IsServicePending = false;
                        var l = new List<FieldsGARDELIA>();
                        // The where clause is built by concatenating the numeric user id, so it
                        // contains only digits from that value.
                        string where = "`master_id` = " + item.userid.id + " AND `field` = 'verificationKey'";
                        // Deletes the stored verificationKey row so the persisted record matches
                        // the cleared cache code.
                        l.Add(new FieldsGARDELIA { action = "delet", model = "varchar", lib = 902, where = where });
                        // Updates the user's bel record with flag "0"; both creation paths write
                        // flag "1" on the same record type.
                        l.Add(new FieldsGARDELIA { action = "updat", model = "bel", id = (int)item.userid.id, flag = "0", lib = 902 });

                        // Persisted before the service connection and the mail, so the
                        // confirmation is stored even if a later step returns early or the mail
                        // fails; the result is not inspected.
                        var rep = Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);
                        if (!service.ByPassUserCheck)
                        {
                            // A return of 0 yields ServiceAlreadyConnected without sending mail,
                            // although the cache and store already show the email as confirmed.
                            int si = ValnoVo.AdmissionTools.Authorization.AddServiceWithConnectedServicesToUserSafe(item, service, regpar.parent_id);
                            if (si is 0) return Templates.AlertTemplates.ServiceAlreadyConnected;
                        }

                        // The third template argument is passed as an empty string.
                        response = new RegistrationСonfirmed(service, regpar.email, "").Send(regpar.email);
                        // The mail result only changes the message text: both branches keep level
                        // "success" and the confirmed title, and a failing mail code is passed
                        // through as the alert code.
                        if (response.code == "200") response = new Alert() { code = "200", title = "Регистрация подтверждена, сервис подключен", message = "Теперь вы можете авторизироваться и пользоваться сервисом", level = "success", sticky = true };
                        else response = new Alert() { code = response.code, title = "Регистрация подтверждена, сервис подключен", message = "Ошибка отправки электронной почты: " + response.message, level = "success", sticky = true };

                        return response;
                    }
                    else
                    {
                        // Expired code: the code is cleared in cache and store but status is left
                        // as it was, and control falls through to the Forbidden alert, so the user
                        // has to request a new code through CreateNewConfirmEmail.
                        item.code = "";
                        var l = new List<FieldsGARDELIA>();
                        string where = "`master_id` = " + item.userid.id + " AND `field` = 'verificationKey'";
                        l.Add(new FieldsGARDELIA { action = "delet", model = "varchar", lib = 902, where = where });

                        var rep = Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);

                    }
                }
            }
            // One response covers an unknown email, a wrong or empty code and an expired code, so
            // the caller cannot tell which check failed.
            response = new Alert() { code = "Forbidden", title = "Некорректная ссылка подтверждения", message = "Проверьте email или код подтверждения регистрации, который ранее был отправлен на ваш адрес", level = "error", sticky = false };
            return response;
        }//ConfirmEmail


        //Запрос нового кода для подтверждения почты
        public static GARDELIANeedStuff.Alert CreateNewConfirmEmail(string email, string service_id)
        {
            // Lowercased once here and used for the lookup, the template and the recipient; a null
            // email throws at this call.
            email = email.ToLower();
            Alert response = null;
            var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(service_id);//Сервис
            DateTime dt = DateTime.Now;

            if (CachedBilling.Data.Access.LogUser.TryGetValue(email, out var item))
            {
                // Status above 0 means not yet confirmed, since ConfirmEmail sets 0; status 0 or
                // below falls to the "already confirmed" reply.
                if (item.status > 0)
                {
                    var l = new List<FieldsGARDELIA>();

                    uint id = item.userid.id;
                    // A 6-character code; GenerateUserByAuthkey and RegistrationSend issue codes
                    // of the same length through the same helper.
                    string code = UtilsControllers.CreatePASS(6);
                    l.Add(new FieldsGARDELIA { action = "add", model = "varchar", mode = 3, lib = 902, master_id = Convert.ToString(id), field = "verificationKey", value = code });

                    DateTime date = DateTime.Now;
                    // The same instant is written to storage in "yyyy-MM-dd HH:mm:ss" form and
                    // later to item.dateTime, so ConfirmEmail's three-day window restarts from
                    // this request.
                    string date_registration = date.ToString("yyyy-MM-dd HH:mm:ss");
                    l.Add(new FieldsGARDELIA { action = "add", model = "date", mode = 3, lib = 902, master_id = Convert.ToString(id), field = "date_registration", value = date_registration });

                    // For the "check-monitor" service a new model is built with the same Id and
                    // Name but GARDELIA_URL and the ALIAS request type, which changes what the
                    // mail template receives; other services pass through unchanged.
                    if (service.Name == "check-monitor") service = new GARDELIAServiceModel(service.Id, service.Name, GARDELIAServiceMethods.GARDELIA_URL, GARDELIAServiceModel.REQUEST_TYPE.ALIAS);//Если почта check-monitor, то домен GARDELIA
                    Mail.Template t = new RegistrationService(service, code, email);//Отправка сообщения
                    string response_title = "Отправлено письмо для подтверждения e-mail";
                    string response_message = "На ваш адрес отправлена ссылка для подтверждения регистрации";

                    // Mail goes out before anything is stored, so a failed send leaves the
                    // previous code and date in force.
                    response = t.Send(email);

                    // Only a "200" result persists the new code and date and copies them into the
                    // cache entry; until then ConfirmEmail still compares against the old code.
                    if (response.code == "200")
                    {
                        var rep = Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);
                        // The persistence comment text is written to the console; the result is
                        // not otherwise checked.
                        Console.WriteLine(rep.coment);
                        item.dateTime = date;
                        item.code = code;

                        response = new Alert() { code = "200", title = response_title, message = response_message, level = "success", sticky = true };

                        return response;
                    }
                    else
                    {
                        // Every non-200 mail result is reported as an unsupported address format,
                        // whatever the real cause.
                        response = new Alert() { code = "Bad Request", title = "Формат указанный вами почты не поддерживается", message = "Укажите действительный адрес электронной почты", level = "error", sticky = false };
                        return response;
                    }
                }
                else
                {
                    // Reached when status is 0 or below, which ConfirmEmail sets on success.
                    response = new Alert() { code = "Unauthorized", title = "Адрес уже подтверждён, можно авторизироваться", message = "", level = "error", sticky = false };
                    return response;
                }
            }
            else
            {
                // The email is absent from LogUser, so the caller is pointed to registration
                // instead.
                response = new Alert() { code = "Forbidden", title = "Данный адрес не регистрировался", message = "По данному адресу Вы можете пройти регистрацию", level = "error", sticky = false };
                return response;
            }
        }//CreateNewConfirmEmail


        /// <summary>
        /// Проверка авторизационного ключа на существоание и удаление авторизации
        /// </summary>
        /// <param name="authkey">ключ авторизации</param>
        /// <returns>Возвращает успешное выполнение операции или выдает ошибку</returns>
        public static GARDELIANeedStuff.Alert AuthExit(string authkey)
        {
            // AuthKey maps the key to an index into UserDevice, which is used twice below to reach
            // the device entry.
            if (CachedBilling.Data.Access.AuthKey.TryGetValue(authkey, out var deviceIndex))
            {
                // Removing the key from the map first means GenerateUserByAuthkey and a second
                // AuthExit call reject it at once; the device entry's authkey is blanked so the
                // two collections agree.
                CachedBilling.Data.Access.AuthKey.Remove(authkey);
                CachedBilling.Data.Access.UserDevice[deviceIndex].authkey = "";

                var l = new List<FieldsGARDELIA>();
                // The device record's own id, not the user id, is what the update below targets.
                int id = CachedBilling.Data.Access.UserDevice[deviceIndex].id;
                // Updates that device's bel record with code "777".
                l.Add(new FieldsGARDELIA { action = "updat", model = "bel", lib = 146, id = id, code = "777" });

                // Persistence happens after the cache change and its result is ignored, so the key
                // is gone from memory even if the store call fails.
                Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);

                return Templates.AlertTemplates.AuthKeyDeleted;
            }
            else return Templates.AlertTemplates.BadAuthKey;
        }//AuthExit


        //Готовим к отправке письмо восстановления
        public static GARDELIANeedStuff.Alert Recovery(string email, string service_id)
        {
            Alert response = null;
            // Lowercased before lookup, so mixed-case input matches a lowercase login.
            string email1 = email.ToLower();

            if (CachedBilling.Data.Access.LogUser.TryGetValue(email1, out var item))
            {
                // Status 10 marks an address still awaiting confirmation (see RegistrationSend),
                // so only accounts below 10, such as 0 or 1, may start recovery; 10 or more gets
                // the 401 reply.
                if (item.status < 10)
                {
                    var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(service_id);//Сервис
                    DateTime dt = DateTime.Now;

                    var l = new List<FieldsGARDELIA>();

                    uint id = item.userid.id;
                    // The recovery code is 16 characters, longer than the 6-character confirmation
                    // codes.
                    string code = UtilsControllers.CreatePASS(16);
                    // Stored as recoveryCode with mode 3, the same way CreateNewConfirmEmail
                    // stores its verificationKey.
                    l.Add(new FieldsGARDELIA { action = "add", model = "varchar", mode = 3, lib = 902, master_id = Convert.ToString(id), field = "recoveryCode", value = code });

                    DateTime date = DateTime.Now;
                    string date_registration = date.ToString("yyyy-MM-dd HH:mm:ss");
                    // The recovery timestamp is stored as recoveryDate; ResetPassword measures its
                    // one-day window from the cached copy set below.
                    l.Add(new FieldsGARDELIA { action = "add", model = "date", mode = 3, lib = 902, master_id = Convert.ToString(id), field = "recoveryDate", value = date_registration });

                    string response_title = "Отправлено письмо для востановления пароля";
                    string response_message = "На ваш адрес отправлена ссылка для восстановления пароля";


                    // Mail is sent before persisting, so a failed send leaves any earlier recovery
                    // code valid.
                    response = new Mail.Templates.Recovery(service, code, email1).Send(email1);

                    if (response.code == "200")
                    {
                        // On success the store and the cache get the same code and time, which
                        // ResetPassword compares against.
                        var rep = Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);
                        Console.WriteLine(rep.coment);
                        item.recoveryDate = date;
                        item.recoveryCode = code;

                        response = new Alert() { code = "200", title = response_title, message = response_message, level = "success", sticky = true };
                        return response;
                    }
                    else
                    {
                        // Any mail failure is reported as code "400" with the unsupported-format
                        // message.
                        response = new Alert() { code = "400", title = "Формат указанный вами почты не поддерживается", message = "Укажите действительный адрес электронной почты", level = "error", sticky = false };
                        return response;
                    }
                }
                else
                {
                    // This branch covers status 10 and above, shown to the user as an address
                    // still awaiting confirmation.
                    response = new Alert() { code = "401", title = "Данный e-mail ожидает подтверждения", message = "На ваш адрес ранее была отправлена ссылка для подтверждения регистрации. Для повторной генерации кода и подтверждения e-mail, вы можете пройти по соответствующей ссылке", level = "error", sticky = false };
                    return response;
                }
            }
            else
            {
                // The login was not found in LogUser.
                response = new Alert() { code = "403", title = "Данный логин не зарегистрирован", message = "", level = "error", sticky = false };
                return response;
            }
        }//Recovery


        /// <summary>
        /// ResetPassword
        /// </summary>
        public static GARDELIANeedStuff.Alert ResetPassword(string email, string service_id, string recoveryCode, string newPassword)
        {
            Alert response = null;
            string email1 = email.ToLower();
            // The service is used here only for MailTemplatesDescMap in the password mail.
            var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(service_id);//Сервис

            if (CachedBilling.Data.Access.LogUser.TryGetValue(email1, out var item))
            {
                // A blank code is rejected before comparison, so the "" set after a successful
                // reset cannot be matched by an empty request.
                if (!string.IsNullOrWhiteSpace(recoveryCode) && item.recoveryCode == recoveryCode)//Код восстановления совпал
                {
                    DateTime dt = DateTime.Now;
                    DateTime dr = item.recoveryDate;
                    // Elapsed days since Recovery issued the code. Example: requested 23 hours ago
                    // gives about 0.96 and passes; 25 hours ago gives about 1.04 and returns 408.
                    double ds = dt.Subtract(dr).TotalDays;

                    if (ds < 1)
                    {
                        uint id = item.userid.id;
                        //Ок, прошли проверки, можно менять пароль
                        if (string.IsNullOrWhiteSpace(newPassword))
                        {
                            response = new Alert() { code = "Bad Request", title = "Пароль содержит пустую строку", message = "", level = "error", sticky = false };
                            return response;
                        }

                        // Only blank and length are checked here; unlike RegistrationSend,
                        // passwords containing spaces are accepted.
                        if (newPassword.Length < 6)
                        {
                            response = new Alert() { code = "Length Required", title = "Слишком короткий пароль", message = "Пароль должен содержать не менее 6 символов", level = "error", sticky = false };
                            return response;
                        }

                        var lForm = new List<FieldsGARDELIA>();
                        // The password update operation comes from
                        // UpdateUserPasswordPrepareFields, and the recovery code is overwritten in
                        // the same batch.
                        lForm.Add(ValnoVo.AdmissionTools.Authorization.UpdateUserPasswordPrepareFields(id, newPassword));
                        // The stored recovery code becomes a single space, while the cached one
                        // becomes "" below.
                        lForm.Add(new FieldsGARDELIA { action = "add", model = "varchar", mode = 3, lib = 902, master_id = Convert.ToString(id), field = "recoveryCode", value = " " });

                        // The plain new password is passed to the mail template, and the mail is
                        // sent before storing; on failure nothing is saved and the old password
                        // and code remain.
                        response = new PasswordConfirmed(service.MailTemplatesDescMap, email1, newPassword).Send(email1);
                        if (response.code == "200")
                        {
                            //В этом случае пароль и проверочный код будут перезаписаны с перезаписью, проверки быть не должно.
                            var rep = Configuration.Repair.ModelinglGARDELIA(lForm, true, 1000403);

                            // Clearing the cached code makes the link single-use even within the
                            // same day.
                            item.recoveryCode = "";

                            // Unlike the other success alerts, sticky is not set here.
                            response = new Alert() { code = "200", title = "Пароль изменён", message = "Новый пароль отправлен на Вашу почту. Теперь Вы можете войти в систему с новым паролем", level = "success" };
                            return response;
                        }
                        else
                        {
                            // A mail failure is reported as an unsupported address, and no change
                            // has been stored.
                            response = new Alert() { code = "Bad Request", title = "Формат указанный Вами почты не поддерживается", message = "Укажите действительный адрес электронной почты", level = "error", sticky = false };
                            return response;
                        }
                    }
                    else
                    {
                        response = new Alert() { code = "408", title = "Ссылка устарела", message = "Вы можете запросить восстановление пароля повторно", level = "error", sticky = false };
                        return response;
                    }
                }
                else
                {
                    response = new Alert() { code = "403", title = "Доступ запрещен", message = "", level = "error", sticky = false };
                    return response;
                }
            }
            else
            {
                response = new Alert() { code = "403", title = "Доступ запрещен", message = "", level = "error", sticky = false };
                return response;
            }
        }//ResetPassword


        /// <summary>
        /// Authorization. Если у пользователя нет сервиса, пользователь подготавливается к подключению нового сервиса.
        /// </summary>
        /// <param name="authpar"> e-mail пользователя | password пользователя</param>
        public static AuthKey Authorization(AuthParameter authpar, Device device)
        {
            // Null arguments get a 400 alert instead of throwing when members are read below.
            if (authpar == null) return new AuthKey { alert = new Alert { code = "400", level = "error", message = "authpar не может быть null", title = "Плохой запрос" } };
            if (device == null) return new AuthKey { alert = new Alert { code = "400", level = "error", message = "device не может быть null", title = "Плохой запрос" } };

            // The resolved service decides between issuing a device key and preparing the account
            // for a new service.
            var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(authpar.service);

            // The email is checked for null before the lookup and used as received without
            // lowercasing; a null email leads to the same reply as an unknown one.
            if (authpar.email != null && CachedBilling.Data.Access.LogUser.TryGetValue(authpar.email, out var user))
            {
                // Compared against the hash that registration stores through the same GetMD5
                // helper, so the two sides match only if the password is identical.
                if (user.pass == UtilsControllers.GetMD5(authpar.password))
                {
                    if (ValnoVo.AdmissionTools.Authorization.UserHasService(user, service))
                    {
                        // DeviceCheck yields the AuthKey result, and its key is also passed to
                        // Legacy.UpdateAuthKey together with the raw service id from the request.
                        var pars = ValnoVo.AdmissionTools.Authorization.DeviceCheck(user, device, false);
                        ValnoVo.AdmissionTools.Legacy.UpdateAuthKey(authpar.service, user, pars.authkey);
                        return pars;
                    }
                    else
                    {
                        // A user without this service gets no key, only the alert from
                        // PrepareUserForNewService; RegistrationSend calls the same method with
                        // true as the last argument, here it is false.
                        return new AuthKey { alert = ValnoVo.AdmissionTools.Authorization.PrepareUserForNewService(user, authpar.email, service, false) };
                    }
                }
                else
                {
                    // Wrong password and unknown email return the same alert, so the reply does
                    // not reveal which one failed.
                    return new AuthKey { authkey = "", alert = Templates.AlertTemplates.BadLoginOrPassword };
                }
            }
            else
            {
                return new AuthKey { authkey = "", alert = Templates.AlertTemplates.BadLoginOrPassword };
            }
        }//Authorization


        /// <summary>
        /// GenerateUserByAuthkey
        /// </summary>
        public static GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> GenerateUserByAuthkey(GenerateUserByAuthkeyParameter regpar)
        {
            // The key must be non-blank and present in AuthKey; the device index it yields leads
            // to the caller's user.
            if (string.IsNullOrWhiteSpace(regpar.authkey) || !CachedBilling.Data.Access.AuthKey.TryGetValue(regpar.authkey, out var deviceIndex))
                return new GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> { alert = Templates.AlertTemplates.BadAuthKey };

            // The user id stored on the device entry must also exist in IdUser, otherwise a
            // no-content alert is returned.
            if (!CachedBilling.Data.Access.IdUser.TryGetValue(CachedBilling.Data.Access.UserDevice[deviceIndex].userid.id, out var user))
                return new GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> { alert = Templates.AlertTemplates.CustomNoContent("Пользователь не найден") };

            string email = null;
            // LogUser is keyed by login, so the caller's email is found by a linear scan for the
            // matching user id; the first match wins.
            foreach (var item in CachedBilling.Data.Access.LogUser)
            {
                if (item.Value.userid.id == user.userid.id)
                {
                    email = item.Key;
                    break;
                }
            }

            // Logins without "@", such as the "902_<id>" ones this method creates, are refused, so
            // a generated user cannot generate further users.
            if (email is null || !email.Contains("@"))
                return new GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> { alert = Templates.AlertTemplates.CustomForbidden("У пользователя нет доступа к созданию пользователей") };

            // Both the parent and the child service must be known; a null id fails before any
            // lookup.
            if (regpar.service is null || !GARDELIAServiceMethods.TryGetService(regpar.service, out var service))
                return new GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> { alert = Templates.AlertTemplates.CustomNoContent("Сервис " + regpar.service + " не найден") };

            if (regpar.childService is null || !GARDELIAServiceMethods.TryGetService(regpar.childService, out var childService))
                return new GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> { alert = Templates.AlertTemplates.CustomNoContent("Сервис " + regpar.childService + " не найден") };

            // The parent service must list the child service id in CanCreateUsersOfServices, and a
            // null list means no child service is allowed.
            if (service.CanCreateUsersOfServices is null || !service.CanCreateUsersOfServices.Contains(regpar.childService))
                return new GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> { alert = Templates.AlertTemplates.CustomForbidden("Сервис " + regpar.service + " не позволяет создавать пользователей с сервисом " + regpar.childService) };


            var l = new List<FieldsGARDELIA>();

            // The bel record is created by itself first because its new id is needed as master_id
            // for every later field; parent_id is the caller's user id.
            l.Add(new FieldsGARDELIA { action = "add", model = "bel", lib = 902, level = "951", csv_id = "1", parent_id = user.userid.id.ToString(), sort = "14", user = 1000403, flag = "1" });//Создание бел
            var rep = Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);
            // The new id is read from the first log entry of that call, once as a string for
            // master_id and once as uint for the cache.
            string id = rep.log[0].id.ToString();
            uint idresponse = Convert.ToUInt32(rep.log[0].id);

            // The login is built from the new id, e.g. id 5123 gives "902_5123", and it contains
            // no "@".
            string email1 = "902_" + id;
            l.Clear();
            l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, master_id = id, field = "email", value = email1 });//Добавление почты

            // The password comes from CreatePassword while the verification code below comes from
            // CreatePASS; only the MD5 hash is stored.
            string password = UtilsControllers.CreatePassword(6);//Новый пароль
            string passwordHash = UtilsControllers.GetMD5(password);

            l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, master_id = id, field = "pass", value = passwordHash });//Добавление пароля

            string code = UtilsControllers.CreatePASS(6);//Генерируем ключ
            l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, master_id = id, field = "verificationKey", value = code });//Добавление кода подтверждения

            DateTime dateTime = DateTime.Now;
            string date_registration = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            l.Add(new FieldsGARDELIA { action = "add", model = "date", lib = 902, master_id = id, field = "date_registration", value = date_registration });//Добавление даты регистрации

            // The names entry is the generated login itself, because no personal name is supplied.
            l.Add(new FieldsGARDELIA { action = "add", model = "names", lib = 902, master_id = id, text = email1 });//names

            Mail.Templates.Registration t = new Mail.Templates.Registration(childService, code, email1, password);//Отправка сообщения
            // The registration mail with the plain password goes to the caller's email, not the
            // generated login; its result is not checked and storing goes ahead regardless.
            var response = t.Send(email);//Отправка сообщения

            // The remaining fields are written in a second call, keyed by the real master_id
            // instead of a csv reference.
            rep = Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);//Создание пользователя

            // The new entry starts at status 10 with an empty service and device list, so it
            // awaits confirmation and Recovery refuses it.
            var newUser = new UserCore
            {
                userid = new LibId { lib = 902, id = idresponse },
                pass = passwordHash,
                code = code,
                status = 10,
                dateTime = dateTime,
                linksUserService = new List<uint>(),
                linksUserDevice = new List<uint>()
            };

            // The entry is added to all three collections that the other methods read: login map,
            // id map and user list.
            CachedBilling.Data.Access.LogUser.Add(email1, newUser);
            CachedBilling.Data.Access.IdUser.Add(idresponse, newUser);
            CachedBilling.Data.Access.User.Add(newUser);

            return new GARDELIANeedStuff.Responses.ResponseAlertData<GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey> { data = new GARDELIANeedStuff.Responses.Billing.ResponseData.RDGenerateUserByAuthkey() { user_id = idresponse }, alert = Templates.AlertTemplates.CustomAllowed("Пользователь создан") };
        }//GenerateUserByAuthkey


        /// <summary>
        /// RegistrationSend - регистрация пользователя сервиса
        /// </summary>
        /// <param name="regpar"> данные регистрации пользователя </param>
        public static GARDELIANeedStuff.Alert RegistrationSend(RegistParameter regpar)
        {
            // Any exception, including null members of regpar, becomes an alert carrying the stack
            // trace instead of propagating.
            try
            {
                if (string.IsNullOrWhiteSpace(regpar.email))
                {
                    return Templates.AlertTemplates.CustomBadRequest("Поле email не указано");
                }
                // Spaces are rejected; the email is neither lowercased nor further checked here.
                if (regpar.email.Contains(" ")) { return Templates.AlertTemplates.CustomBadRequest("Поле email содержит пробел"); }
                var service = GARDELIAServiceMethods.GetServiceByIdOrDefault(regpar.service);
                Alert response = null;
                // An existing login never creates a second record: it either gets a status reply
                // or is prepared for the new service.
                if (CachedBilling.Data.Access.LogUser.TryGetValue(regpar.email, out var item))//Если почту нашли
                {
                    if (ValnoVo.AdmissionTools.Authorization.UserHasService(item, service))
                    {
                        // 10 means the address is not yet confirmed, 1 means a service request is
                        // pending, and every other status means the user is fully registered.
                        switch (item.status)
                        {

                            #region 10
                            case 10:
                                #region response
                                response = new Alert()
                                {
                                    code = "Forbidden",
                                    title = "Адрес ожидает подтверждения",
                                    message = "На указанный вами адрес, ранее была отправлена ссылка для подтверждения регистрации.",
                                    level = "info",
                                    sticky = true
                                };
                                return response;
                            #endregion

                            #region case 1
                            case 1://Если пользователь с сервисом не активен - указываем что заявка
                                #region response
                                response = new Alert()
                                {
                                    code = "Forbidden",
                                    title = "Заявка на подключение сервиса ожидает подтверждения",
                                    message = "На указанный вами адрес, ранее была отправлена ссылка для активации сервиса.",
                                    level = "info",
                                    sticky = true
                                };
                                return response;
                            #endregion
                            #endregion
                            #endregion

                            #region default
                            default:
                                #region response
                                response = new Alert()
                                {
                                    code = "Forbidden",
                                    title = "Адрес уже зарегистрирован",
                                    message = "Пользователь с указанным адресом уже зарегистрирован",
                                    level = "error",
                                    sticky = false
                                };
                                return response;
                                #endregion
                                #endregion
                        }//Switch item.status
                    }
                    else // PrepareUserForNewService
                    {
                        // Users registered under another service are not created again; the true
                        // flag differs from the false that Authorization passes.
                        return ValnoVo.AdmissionTools.Authorization.PrepareUserForNewService(item, regpar.email, service, true);
                    }
                }
                // A null password throws at Contains below and ends up in the catch block.
                string password = regpar.password;//Новый пароль
                // Only the space character is tested, although the message speaks of an empty
                // string.
                if (password.Contains(" "))
                {
                    return Templates.AlertTemplates.CustomBadRequest("Пароль содержит пустую строку");
                }//Если есть пробел, то ошибка

                if (password.Length < 6)
                {
                    return Templates.AlertTemplates.CustomLengthRequired("Пароль должен содержать не менее 6 символов");
                }//Если мало символов, то ошибка

                var l = new List<FieldsGARDELIA>();

                // A caller-supplied parent_id keeps the default sort "14"; without one, both
                // parent and sort come from the service's directory settings.
                string parent_id = regpar.parent_id;
                string sort = "14";
                if (regpar.parent_id == null)
                {
                    parent_id = service.DirParentId;
                    sort = service.DirSort;
                }

                // This record carries csv_id "1", and the following fields refer to it through
                // csv_master_id "1" rather than a known master_id, so the whole record is written
                // in one call, unlike GenerateUserByAuthkey's two calls.
                l.Add(new FieldsGARDELIA { action = "add", model = "bel", lib = 902, level = "951", csv_id = "1", parent_id = parent_id, sort = sort, user = 1000403, flag = "1" });//Создание бел

                l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, csv_master_id = "1", field = "email", value = regpar.email });//Добавление почты

                // Hashed with the same GetMD5 helper that Authorization uses for comparison.
                string passwordHash = UtilsControllers.GetMD5(password);
                l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, csv_master_id = "1", field = "pass", value = passwordHash });//Добавление пароля

                string code = UtilsControllers.CreatePASS(6);//Генерируем ключ
                l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, csv_master_id = "1", field = "verificationKey", value = code });//Добавление кода подтверждения

                DateTime dateTime = DateTime.Now;
                string date_registration = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                l.Add(new FieldsGARDELIA { action = "add", model = "date", lib = 902, csv_master_id = "1", field = "date_registration", value = date_registration });//Добавление даты регистрации

                // Name checks run after some fields are already queued; returning here drops the
                // list, so nothing is stored.
                if (string.IsNullOrWhiteSpace(regpar.lastName)) // поле фамилии пустое
                {
                    response = new Alert()
                    {
                        code = "Bad Request",
                        title = "Укажите фамилию",
                        message = "",
                        level = "error",
                        sticky = false
                    };
                    return response;
                }
                else l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, csv_master_id = "1", field = "lastName", value = regpar.lastName });//Добавление фамилии

                if (string.IsNullOrWhiteSpace(regpar.firstName)) // поле имени пустое
                {
                    response = new Alert()
                    {
                        code = "Bad Request",
                        title = "Укажите имя",
                        message = "",
                        level = "error",
                        sticky = false
                    };
                    return response;
                }
                else l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, csv_master_id = "1", field = "firstName", value = regpar.firstName });//Добавление имени

                if (!string.IsNullOrWhiteSpace(regpar.middleName))// Отчество не пустое
                {
                    l.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 902, csv_master_id = "1", field = "middleName", value = regpar.middleName });//Добавление отчества
                }

                // Parts are joined with spaces even when the middle name is missing, e.g. "Smith
                // John " with a trailing space.
                string nameForUser = regpar.lastName + " " + regpar.firstName + " " + regpar.middleName;
                l.Add(new FieldsGARDELIA { action = "add", model = "names", lib = 902, csv_master_id = "1", text = nameForUser });//Добавление nameForUser

                if (!string.IsNullOrEmpty(regpar.roleCode))//Передался код роли для подключения к пользователю
                {
                    // A non-200 alert from the role lookup is returned as is, and nothing is
                    // stored.
                    var roleFinded = Role.FindRole(service, regpar.roleCode);
                    if (roleFinded.Alert.code != "200") return roleFinded.Alert;

                    // The found role's lib and id are connected to the user record referenced by
                    // csv id "1".
                    Role.ModelingConnectUserToRole(ref l, roleFinded.Role.Lib.ToString(), roleFinded.Role.Id.ToString(), null, null, "1");
                }
                else
                {
                    if (Role.IsRoleRequired(service))//Если сервис предполагает создание роли
                    {
                        // Computed before ModelingCreateRole appends, so it is the 1-based
                        // position of the first item that call adds; e.g. with 8 queued items it
                        // is 9.
                        int lineForRole = l.Count + 1;
                        Role.ModelingCreateRole(ref l, service.CodeData.Item1, service.CodeData.Item2, nameForUser);

                        // The role is referenced by that batch line number instead of an id,
                        // because the role does not exist until the batch is stored.
                        Role.ModelingConnectUserToRole(ref l, service.CodeData.Item1.ToString(), null, lineForRole.ToString(), null, "1");
                    }
                }

                // Same "check-monitor" substitution as in CreateNewConfirmEmail, applied after
                // role handling, which still used the original service model.
                if (service.Name == "check-monitor") service = new GARDELIAServiceModel(service.Id, service.Name, GARDELIAServiceMethods.GARDELIA_URL, GARDELIAServiceModel.REQUEST_TYPE.ALIAS);//Если почта check-monitor, то домен GARDELIA

                Mail.Template t = new Registration(service, code, regpar.email, regpar.password);//Отправка сообщения
                // The mail receives the plain password and is sent before storing; a failed send
                // stores nothing and adds no cache entry.
                response = t.Send(regpar.email);
                if (response.code == "200")
                {
                    var rep = Configuration.Repair.ModelinglGARDELIA(l, true, 1000403);
                    // The new user id is read from the first log entry, which matches the bel
                    // record queued first in the list.
                    uint idresponse = Convert.ToUInt32(rep.log[0].id);

                    // The cache entry starts at status 10, the state ConfirmEmail expects and
                    // RegistrationSend reports as awaiting confirmation.
                    var user = new UserCore
                    {
                        userid = new LibId { lib = 902, id = idresponse },
                        pass = passwordHash,
                        code = code,
                        status = 10,
                        dateTime = dateTime,
                        lastName = regpar.lastName,
                        firstName = regpar.firstName,
                        middleName = regpar.middleName,
                        linksUserService = new List<uint>(),
                        linksUserDevice = new List<uint>()
                    };

                    // The entry is added under the email as received, matching ConfirmEmail and
                    // Authorization, which also look up without lowercasing.
                    CachedBilling.Data.Access.LogUser.Add(regpar.email, user);
                    CachedBilling.Data.Access.IdUser.Add(idresponse, user);
                    CachedBilling.Data.Access.User.Add(user);

                    response = new Alert() { code = "200", title = "Регистрация прошла успешно", message = "На ваш адрес отправлена ссылка для подтверждения регистрации", level = "success", sticky = true };
                    return response;
                }
                else
                {
                    // A mail failure is reported as an unsupported address format, and nothing has
                    // been stored.
                    response = new Alert() { code = "Bad Request", title = "Формат указанный Вами почты не поддерживается", message = "Укажите действительный адрес электронной почты", level = "error", sticky = false };
                    return response;
                }
            }
            catch (Exception ex)
            {
                return Templates.AlertTemplates.CatchExceptionStackTrace(ex);
            }
        }//RegistrationSend
    }// Auth
}// Application.Api

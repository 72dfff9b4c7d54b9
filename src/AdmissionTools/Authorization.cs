/*
 * Manages a user's service links and device auth keys in the in-memory billing cache, and also
 * writes the service and device changes to storage through Repair.ModelinglGARDELIA. Service links
 * are Padlock entries appended to CachedBilling.Data.Access.UserService, and each user keeps their
 * list positions in linksUserService. UserHasService scans those positions, and
 * AddServiceWithConnectedServicesToUserSafe calls it before AddServiceToUser so that links are not
 * duplicated. DeviceCheck finds or creates the device record for a login, issues a fresh auth key
 * that is unique in the AuthKey map, and hands off to CheckRegUser to build the response.
 * RemoveServicesFromUser undoes every service link of a user, and UpdateUserPasswordPrepareFields
 * returns a password field for the caller to persist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValnoVo.AdmissionTools.ApplicationsValues;
using static Configuration;
using ValnoVo.Application.Api;
using ValnoVo.Templates;
using ValnoVo.Core.UseCases.Auth;
using ValnoVo.Infrastructure.Data;
using ValnoVo.GARDELIAServices;
using GARDELIANeedStuff;

namespace ValnoVo.AdmissionTools
{
    public class Authorization
    {
        /// <summary>
        /// Добавляет service в офис пользователя. 
        /// Если dir_parent_id == null, используется каталог службы по умолчанию. 
        /// При значении каталога "0" привязка к каталогу не создается.
        /// </summary>
        public static void AddServiceToUser(UserCore userCore, GARDELIAServiceModel service, string dir_parent_id = null)
        {

            // These empty limits are used when the service has no configured defaults;
            // GetValueOrDefault below then turns each unset limit into 0.
            ValuesLimits defaultValues = new ValuesLimits();

            // Defaults are looked up only when service.Id parses as an int, the defaults map
            // exists and the map has that key. A non-numeric Id such as "abc" keeps the empty
            // defaults.
            if (int.TryParse(service.Id, out int appID) && LoadControllers.appDefaultValues != null
                && LoadControllers.appDefaultValues.ContainsKey(appID))
            {
                defaultValues = LoadControllers.appDefaultValues[appID];
            }

            // A null dir_parent_id selects the service's own UserDir; any other value, including
            // "0", is used as given.
            string dirIdUserService = dir_parent_id == null ? service.UserDir.ToString() : dir_parent_id;

            // The first record links the user id (id_a) to the service id (id_b).
            // RemoveServicesFromUser deletes records by the same lib 905, level 9115, lib_a 902
            // and lib_b 99 values, so these must stay in step.
            List<FieldsGARDELIA> field = new List<FieldsGARDELIA>() {
                new FieldsGARDELIA { action="add",model="bel",lib=905,level="9115",csv_id="1",
                    lib_a="902",id_a=Convert.ToString(userCore.userid.id),lib_b="99",
                    id_b=service.Id,value_a="1",value_b="1",user= 1000403 } };

            // With a directory of "0" only the user-to-service record is sent, so the batch holds
            // one entry instead of two.
            if (dirIdUserService != "0")
                field.Add(new FieldsGARDELIA { action = "add", model = "bel", lib = 101, level = "1053", 
                    lib_a = "902", id_a = dirIdUserService, lib_b = userCore.userid.lib.ToString(), 
                    id_b = userCore.userid.id.ToString(), user = 1000403 });

            // The id of the first log entry is taken as the id of the first record in the batch
            // and becomes the Padlock id.
            int idUserService = Repair.ModelinglGARDELIA(field, true, 1000403).log[0].id;
            // The count is read before the Add below, so it equals the position the new Padlock
            // will take in UserService. Reading it after the Add would point one slot too far.
            uint userServiceIndex = Convert.ToUInt32(CachedBilling.Data.Access.UserService.Count);

            Padlock new_UserService = new Padlock
            {
                id = idUserService,
                application = service.Id,
                userid = new LibId { lib = 902, id = userCore.userid.id },
                status = 1,
                rate_limit = defaultValues.rate_limit.GetValueOrDefault(),
                minute_limit = defaultValues.minute_limit.GetValueOrDefault(),
                day_limit = defaultValues.day_limit.GetValueOrDefault(),
                total_limit = defaultValues.total_limit.GetValueOrDefault()
            };
            CachedBilling.Data.Access.UserService.Add(new_UserService);
            // The user stores list positions rather than ids, so UserHasService and
            // CheckRightsUserId index UserService with them directly.
            userCore.linksUserService.Add(userServiceIndex);
        }

        /// <summary>
        /// Безопасно добавляет service и связанные с ним службы в офис пользователя, если у пользователя такие службы отсутствуют.
        /// Выдает количество созданных служб.
        /// </summary>
        public static int AddServiceWithConnectedServicesToUserSafe(UserCore userCore, GARDELIAServiceModel service, string dir_parent_id = null)
        {
            // ret counts only links actually created. For example, with the main service already
            // linked and two connected ids, one unknown and one new, the result is 1.
            int ret = 0;

            // Services flagged ByPassUserCheck count as present in UserHasService, so this method
            // never links them.
            if (!UserHasService(userCore, service))
            {
                ret++;
                AddServiceToUser(userCore, service, dir_parent_id);
            }

            // Connected ids come from ConnectedGARDELIAServices. A null or empty list ends the
            // work after the main service.
            List<string> connectedServicesToAdd = ConnectedGARDELIAServices.GetConnectedServicesToAdd(service.Id);

            if (connectedServicesToAdd != null && connectedServicesToAdd.Count > 0)
            {
                foreach (string connectedService in connectedServicesToAdd)
                {
                    // Ids that TryGetService cannot resolve are skipped without an error and are
                    // not counted.
                    if (GARDELIAServiceMethods.TryGetService(connectedService, out GARDELIAServiceModel serviceModel))
                    {
                        // AddServiceToUser updates linksUserService immediately, so an id repeated
                        // in the connected list is linked only the first time.
                        if (!UserHasService(userCore, serviceModel))
                        {
                            ret++;
                            // Connected services receive the same dir_parent_id as the main
                            // service.
                            AddServiceToUser(userCore, serviceModel, dir_parent_id);
                        }
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Stores the issued key on the cached device entry; nothing is persisted here. The alert
        /// is an info alert while the user's email is unconfirmed. Otherwise it is an OK alert that
        /// mentions a new service only when newService is true.
        /// </summary>
        public static AuthKey CheckRegUser(string authkey, UserCore userCore, uint indexUserDevice, bool newService)
        {
            CachedBilling.Data.Access.UserDevice[indexUserDevice].authkey = authkey;
            if (!userCore.IsEmailConfirmed)
            {
                return new AuthKey
                {
                    authkey = authkey,
                    alert = AlertTemplates.CustomOKInfo(
                    "Авторизация выполнена, но адрес ожидает подтверждения. На указанный вами адрес, ранее была отправлена ссылка для подтверждения регистрации." +
                    "Сейчас Вам временно предоставлен доступ к сервису. Для повторного получения инструкции пройдите по ссылке...", false)
                };
            }
            else
            {
                return new AuthKey
                {
                    authkey = authkey,
                    alert = AlertTemplates.CustomOK(
                    newService ?
                    "Авторизация выполнена успешно. Подключен новый сервис" : "Авторизация выполнена успешно", false)
                };
            }
        }

     
        /// <summary>
        /// Issues a new auth key for a login. It reuses the user's device record whose device_id,
        /// browser and ip_address all match, or creates a new record, then returns CheckRegUser's
        /// response. device_model is not part of the match.
        /// </summary>
        public static AuthKey DeviceCheck(UserCore userCore, Device device, bool newService = false)
        {
            List<FieldsGARDELIA> field = new List<FieldsGARDELIA>();
            // One timestamp serves both the cached last_request and the persisted value, which is
            // written in local time as yyyy-MM-dd HH:mm:ss.
            DateTime dt = DateTime.Now;

            // The user's device positions are scanned in order, and the first matching device is
            // used.
            for (int e = 0; e < userCore.linksUserDevice.Count; e++)
            {
                uint deviceIndex = userCore.linksUserDevice[e];
                AuthkeyDevice authkeyDevice = CachedBilling.Data.Access.UserDevice[deviceIndex];

                if (authkeyDevice.device_id == device.device_id
                    && authkeyDevice.browser == device.browser
                    && authkeyDevice.ip_address == device.ip_address)
                {
                    string newauthkey;
                    // 24-character keys are regenerated until one is not already present in the
                    // AuthKey map.
                    do
                    {
                        newauthkey = UtilsControllers.CreatePassword(24);
                    }
                    while (CachedBilling.Data.Access.AuthKey.TryGetValue(newauthkey, out uint _));

                    // The old key is unmapped before the new one is added, so afterwards the
                    // device is reachable only by the new key.
                    CachedBilling.Data.Access.AuthKey.Remove(authkeyDevice.authkey);
                    CachedBilling.Data.Access.AuthKey.Add(newauthkey, deviceIndex);
                    authkeyDevice.authkey = newauthkey;
                    authkeyDevice.last_request = dt;

                    // Two updates are persisted. The device record's code becomes the new key, and
                    // its last_request date row, selected by master_id and field name, receives
                    // the new timestamp.
                    field.Add(new FieldsGARDELIA { action = "updat", model = "bel", lib = 146, id = authkeyDevice.id, code = newauthkey });
                    field.Add(new FieldsGARDELIA { action = "updat", model = "date", lib = 146, where = "`master_id` = " + authkeyDevice.id + " AND `field` = \"last_request\"", value = dt.ToString("yyyy-MM-dd HH:mm:ss") });
                    Repair.ModelinglGARDELIA(field, true, 1000403);

                    return CheckRegUser(newauthkey, userCore, deviceIndex, newService);
                }
            }

            // No device matched, so a new device record is created with a fresh unique key.
            string authkey;
            do
            {
                authkey = UtilsControllers.CreatePassword(24);
            }
            while (CachedBilling.Data.Access.AuthKey.TryGetValue(authkey, out uint _));

            uint user_id = userCore.userid.id;

            // This main row carries csv_id "1", and the attribute rows below carry csv_master_id
            // "1", which ties them to this row within one batch.
            field.Add(new FieldsGARDELIA { action = "add", model = "bel", lib = 146, level = "9114", csv_id = "1", code = authkey, lib_a = "902", id_a = Convert.ToString(user_id), lib_b = "145", id_b = "1" });
            // Empty device fields are not persisted, but the cached AuthkeyDevice below keeps them
            // as given.
            if (device.device_id != "")
                field.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 146, csv_master_id = "1", field = "device_id", value = device.device_id });
            if (device.device_model != "")
                field.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 146, csv_master_id = "1", field = "device_model", value = device.device_model });
            if (device.browser != "")
                field.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 146, csv_master_id = "1", field = "browser", value = device.browser });
            if (device.ip_address != "")
                field.Add(new FieldsGARDELIA { action = "add", model = "varchar", lib = 146, csv_master_id = "1", field = "ip_address", value = device.ip_address });
            field.Add(new FieldsGARDELIA { action = "add", model = "date", lib = 146, csv_master_id = "1", field = "last_request", value = dt.ToString("yyyy-MM-dd HH:mm:ss") });

            // As in AddServiceToUser, the id of the first log entry is taken as the id of the new
            // device record.
            int idNewDevice = Repair.ModelinglGARDELIA(field, true, 1000403).log[0].id;
            // The new cache key is the UserDevice count read before the Add; with 7 entries, for
            // example, the key is 7.
            uint newDeviceIndex = Convert.ToUInt32(CachedBilling.Data.Access.UserDevice.Count);

            AuthkeyDevice new_UserDevice = new AuthkeyDevice
            {
                id = idNewDevice,
                authkey = authkey,
                last_request = dt,
                device_id = device.device_id,
                browser = device.browser,
                ip_address = device.ip_address,
                userid = new LibId { lib = 902, id = userCore.userid.id }
            };
            CachedBilling.Data.Access.UserDevice.Add(newDeviceIndex, new_UserDevice);

            // Registering the position with the user and mapping the key to it lets later
            // DeviceCheck scans and authkey lookups in CheckRightsUserId.Check find this device.
            userCore.linksUserDevice.Add(newDeviceIndex);
            CachedBilling.Data.Access.AuthKey.Add(authkey, newDeviceIndex);

            return CheckRegUser(authkey, userCore, newDeviceIndex, newService);
        }

        /// <summary>
        /// Deletes every persisted user-to-service link of this user, then empties the cached
        /// links.
        /// </summary>
        public static void RemoveServicesFromUser(UserCore userCore)
        {
            List<FieldsGARDELIA> field = new List<FieldsGARDELIA>();
            field.Add(new FieldsGARDELIA
            {
                action = "delet",
                model = "bel",
                lib = 905,
                where = string.Format("`level`=9115 AND `lib_a`=902 AND `id_a`={0} AND lib_b = 99", userCore.userid.id),
                user = 1000403
            });

            ResponseModeling responseModeling = Repair.ModelinglGARDELIA(field, true, 1000403);

            // A failed delete throws before the cache is touched, so the cached links stay as they
            // were.
            if (responseModeling.totalerror != 0)
                throw new Exception("Ошибка в моделировании знаний: " + responseModeling.coment);

            // Slots are overwritten with empty Padlocks rather than removed. Removing them would
            // shift the positions that other users keep in linksUserService.
            for (int k = 0; k < userCore.linksUserService.Count; k++)
            {
                int userServiceId = Convert.ToInt32(userCore.linksUserService[k]);
                CachedBilling.Data.Access.UserService[userServiceId] = new Padlock();
            }

            userCore.linksUserService.Clear();
        }

        /// <summary>
        /// Hashes the new password with GetMD5 and updates the cached user's pass when the user is
        /// cached. The returned field must be persisted by the caller, because nothing is written
        /// to storage here.
        /// </summary>
        public static FieldsGARDELIA UpdateUserPasswordPrepareFields(uint user_id, string newPassword)
        {
            string newHashPassword = UtilsControllers.GetMD5(newPassword);

            if (CachedBilling.Data.Access.IdUser.TryGetValue(user_id, out UserCore userCore))
                userCore.pass = newHashPassword;

            return new FieldsGARDELIA
            {
                action = "add",
                model = "varchar",
                mode = 3,
                lib = 902,
                master_id = Convert.ToString(user_id),
                field = "pass",
                value = newHashPassword
            };
        }

        /// <summary>
        /// Готовит пользователя к подключению нового сервиса: новый код подтверждения и письмо
        /// </summary>
        public static Alert PrepareUserForNewService(UserCore userCore, string email, GARDELIAServiceModel service, bool notifyPasswordDidntChange)
        {
            // A new use case and repository chain is built on every call.
            return new AuthorizationUseCase(new UserReadMySqlRepository(new UserReadCacheRepository()))
                .PrepareUserForNewService(userCore, email, service, notifyPasswordDidntChange);
        }

        /// <summary>
        /// Returns true at once for ByPassUserCheck services. Otherwise it scans the user's Padlock
        /// positions for one whose application equals service.Id, regardless of the Padlock's
        /// status.
        /// </summary>
        public static bool UserHasService(UserCore userCore, GARDELIAServiceModel service)
        {
            if(service.ByPassUserCheck)
                return true;

            for (int k = 0; k < userCore.linksUserService.Count; k++)
            {
                int userServiceId = Convert.ToInt32(userCore.linksUserService[k]);
                Padlock localPadlock = CachedBilling.Data.Access.UserService[userServiceId];
                if (localPadlock.application == service.Id)
                    return true;
            }

            return false;
        }
    }

}

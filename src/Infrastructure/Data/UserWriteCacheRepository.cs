using System;
using System.Collections.Generic;
using CachedBilling.Data;
using ValnoVo.AdmissionTools.ApplicationsValues;
using ValnoVo.Application.Api;
using ValnoVo.Core.Entities;
using ValnoVo.Core.Interfaces.Data;
using ValnoVo.GARDELIAServices;
using GARDELIANeedStuff;

namespace ValnoVo.Infrastructure.Data
{
    public class UserWriteCacheRepository : IUserWriteRepository
    {
        /// <summary>
        /// Метод создания экземпляра модели учетной записи
        /// </summary>
        /// <param name="user">Модель учетной записи</param>
        public UserCore Create(UserItem user, GARDELIAServiceModel umkbService, Role role = null)
        {
            // Ids below 1 are rejected first, which also keeps Convert.ToUInt32 below from seeing
            // a negative value.
            if (user.Id < 1)
            {
                throw new Exception("Неверный id пользователя");
            }

            uint userId = Convert.ToUInt32(user.Id);

            // The duplicate check covers the id only.
            if (Access.IdUser.TryGetValue(userId, out var userCore))
            {
                throw new Exception($"Пользователь с id {userId} уже существует");
            }

            // A new account starts unconfirmed and keeps the verification key in code until a
            // confirm method or DeleteVerificationKey clears it.
            UserCore _userCore = new UserCore()
            {
                userid = new LibId()
                {
                    lib = 902,
                    id = userId,
                },
                pass = user.Password,
                code = user.VerificationKey,
                IsEmailConfirmed = false,
                IsServicePending = user.IsServicePending,

                dateTime = user.DateRegistration,
                firstName = user.FirstName,
                lastName = user.LastName,
                middleName = user.MiddleName,
                linksUserService = new List<uint>(),
                linksUserDevice = new List<uint>()
            };

            // The same UserCore instance goes into all three collections, so later field changes
            // made through any of them are seen by the others.
            Access.LogUser.Add(user.Email, _userCore);
            Access.IdUser.Add(userId, _userCore);
            Access.User.Add(_userCore);
            return _userCore;
        }

        /// <summary>
        /// Метод удаления ключа подтверждения
        /// </summary>
        /// <param name="userCore">Модель учетной записи для работы с Protocol Buffers протоколом кэширования</param>
        public void DeleteVerificationKey(UserCore userCore)
        {
            userCore.code = "";
        }

        /// <summary>
        /// Метод установки признака положительного подтверждения почты
        /// </summary>
        /// <param name="userCore">Модель учетной записи для работы с Protocol Buffers протоколом кэширования</param>
        public void SetEmailConfirmed(UserCore userCore)
        {
            // Confirmation also clears the key, so a confirmed account holds no pending key.
            userCore.code = "";
            userCore.IsEmailConfirmed = true;
        }

        /// <summary>
        /// Метод установки признака положительного подтверждения услуги
        /// </summary>
        /// <param name="userCore">Модель учетной записи для работы с Protocol Buffers протоколом кэширования</param>
        public void SetServiceConfirmed(UserCore userCore)
        {
            // As with e-mail confirmation, the key is cleared together with the flag.
            userCore.code = "";
            userCore.IsServicePending = false;
        }

        /// <summary>
        /// Метод установки зашифрованного пароля в учетную запись
        /// </summary>
        /// <param name="userCore">Модель учетной записи для работы с Protocol Buffers протоколом кэширования</param>
        /// <param name="encPassword">Зашифрованный пароль</param>
        public void SetUserPasswordEncrypted(UserCore userCore, string encPassword)
        {
            userCore.pass = encPassword;
        }

        /// <summary>
        /// Метод обновления ключа подтверждения и даты регистрации
        /// </summary>
        /// <param name="userCore">Модель учетной записи для работы с Protocol Buffers протоколом кэширования</param>
        /// <param name="verificationKey">Новый ключ подтверждения</param>
        /// <param name="dateRegistration">Новая дата регистрации</param>
        public void UpdateVerificationKey(UserCore userCore, string verificationKey, DateTime dateRegistration)
        {
            userCore.code = verificationKey;
            // The registration date is overwritten together with the key.
            userCore.dateTime = dateRegistration;
        }

        /// <summary>
        /// Метод навешивания услуги
        /// </summary>
        /// <param name="userCore">Модель учетной записи для работы с Protocol Buffers протоколом кэширования</param>
        /// <param name="service">Модель UMKB услуги</param>
        /// <param name="padlock">Модель блокировки</param>
        /// <param name="dir_parent_id">Id папки-родителя</param>
        public void AddService(
            UserCore userCore,
            GARDELIAServiceModel service,
            Padlock padlock = null,
            string dir_parent_id = null)
        {
            // Limits start empty. If service.Id is not an integer, no defaults are loaded, or the
            // service has no entry, every limit below ends up 0.
            ValuesLimits values = new ValuesLimits();
            if (Int32.TryParse(service.Id, out int serviceId))
                if(LoadControllers.appDefaultValues != null)
                {
                    //  пытаемся получить дефолтные лимиты надстройки.
                    if (LoadControllers.appDefaultValues.ContainsKey(serviceId))
                        values = LoadControllers.appDefaultValues[serviceId];
                }

            // The new id is the list count taken before Add, so it equals the padlock's index in
            // Access.UserService, which IsUserCoreHasService relies on. This holds only while
            // entries are appended one at a time and never removed.
            uint userServiceId = Convert.ToUInt32(CachedBilling.Data.Access.UserService.Count);

            // A passed padlock is reused, but its application, status and all four limits are
            // overwritten.
            padlock = padlock ?? new Padlock();
            padlock.application = service.Id;
            padlock.status = 1;
            padlock.rate_limit = values.rate_limit.GetValueOrDefault();
            padlock.minute_limit = values.minute_limit.GetValueOrDefault();
            padlock.day_limit = values.day_limit.GetValueOrDefault();
            padlock.total_limit = values.total_limit.GetValueOrDefault();

            Access.UserService.Add(padlock);
            userCore.linksUserService.Add(userServiceId);
        }

        public void AddServiceWithConnectedServices(UserCore userCore, GARDELIAServiceModel service, string dir_parent_id = null)
        {
            // Always passes a fresh Padlock, so nothing carries over from earlier calls.
            AddService(userCore, service, new Padlock(), dir_parent_id);
        }
    }
}

/*
 * Registers users in the shared in-memory store on Access and updates their stored fields. Create
 * rejects ids below 1 or already present in IdUser, and builds a UserCore whose id is tagged with
 * lib 902. It copies the password, verification key, pending flag, registration date and names
 * from the user, then adds the record to LogUser by email, to IdUser by id and to the User list.
 * The other methods take a UserCore and only set its fields.
 */
using System;
using System.Collections.Generic;
using CachedBilling.Data;
using Core = ValnoVo.Core.Entities;
using Interface = ValnoVo.Core.Interfaces.Data;
using ValnoVo.GARDELIAServices;
using NeedStuff = GARDELIANeedStuff;

namespace ValnoVo.Infrastructure.Data
{
    public class UserCacheRepository : Interface.IUserWriteRepository
    {
        public NeedStuff.UserCore Create(Core.User user, GARDELIAServiceModel gardeliaService, Core.Role role = null)
        {
            // Checked before the uint cast, so zero and negative ids fail here instead of wrapping
            // to a large unsigned value.
            if (user.Id < 1) { throw new Exception("Неверный id пользователя"); }

            uint id = (uint)user.Id;

            // Если есть такой id, то выходим
            NeedStuff.UserCore existsUserCore;
            if (Access.IdUser.TryGetValue(id, out existsUserCore)) { throw new Exception($"Пользователь с id {id} уже существует"); }

            // Нет такого id. Создаем.
            var userNeedStuff = new NeedStuff.UserCore
            {
                userid = new NeedStuff.LibId        { lib = 902, id = id },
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
            // The new record goes in three places: under the email, under the id, and in the User
            // list.
            Access.LogUser.Add(user.Email, userNeedStuff);
            Access.IdUser.Add(id, userNeedStuff);
            Access.User.Add(userNeedStuff);
            
            return userNeedStuff;
        }


        public void DeleteVerificationKey(NeedStuff.UserCore userCore)
        {
            userCore.code = "";
        }

        public void SetEmailConfirmed(NeedStuff.UserCore userCore)
        {
            // Confirming the email also clears the verification key, as DeleteVerificationKey
            // does.
            userCore.code = "";
            userCore.IsEmailConfirmed = true;
        }

        public void SetServiceConfirmed(NeedStuff.UserCore userCore)
        {
            userCore.code = "";
            userCore.IsServicePending = false;
        }

        public void SetUserPasswordEncrypted(NeedStuff.UserCore userCore, string encPassword)
        {
            userCore.pass = encPassword;
        }

        public void UpdateVerificationKey(NeedStuff.UserCore userCore, string verificationKey, DateTime dateRegistration)
        {
            // dateTime is overwritten too, replacing the registration date stored by Create.
            userCore.code = verificationKey;
            userCore.dateTime = dateRegistration;
        }
    }
}

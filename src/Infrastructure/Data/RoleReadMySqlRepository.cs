/*
 * Reads a user's roles from the MySQL store reached through the UMKB connection string.
 * FindUserRoles fetches link records with Requ.BelWhere and turns each usable link into a Role
 * built from the link's B-side id and library.
 */
using System;
using System.Collections.Generic;
using ValnoVo.Core.Entities;
using ValnoVo.Core.Interfaces.Data;
using UMKBNeedStuff;
using UMKBNeedStuff.Models;

namespace ValnoVo.Infrastructure.Data
{
    public class RoleReadMySqlRepository : IRoleReadRepository
    {
        /// <summary>
        /// Метод получения ролей пользователя
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="lib">Библиотека поиска ролей</param>
        public List<Role> FindUserRoles(int userId, int lib)
        {
            // Requests records of library 920 that match three equality filters: A-side library
            // "902", A-side id equal to the user id, and B-side library equal to lib. The filters
            // take string values, so both numbers are converted to strings.
            var links = Requ.BelWhere(920, Configuration.UMKB_MYSQL_CONNECTION_STRING,
                new List<FiltrUmkbRead>()
                {
                    new FiltrUmkbRead()
                    {
                        Field = FiltrFields.LibA,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>()
                        {
                            "902",
                        },
                    },
                    new FiltrUmkbRead()
                    {
                        Field = FiltrFields.IdA,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>()
                        {
                            userId.ToString(),
                        },
                    },
                    new FiltrUmkbRead()
                    {
                        Field = FiltrFields.LibB,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>()
                        {
                            lib.ToString(),
                        },
                    },
            });

            List<Role> roles = new List<Role>();
            foreach (var link in links)
            {
                // A link is kept only if both id_b and lib_b parse as Int32; other links are
                // skipped without an error. When no links match or none parse, the result is an
                // empty list, not null.
                if(Int32.TryParse(link.id_b, out int roleId) && Int32.TryParse(link.lib_b, out int roleLib))
                {
                    roles.Add(new Role()
                    {
                        Id = roleId,
                        Lib = roleLib
                    });
                }
            }

            return roles;
        }
    }
}

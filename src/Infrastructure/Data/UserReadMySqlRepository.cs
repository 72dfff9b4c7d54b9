/*
 * Handles user reads from two sources. Auth-key and service checks are forwarded to a wrapped
 * IUserReadRepository, and role checks query MySQL through the GARDELIA connection string.
 * IsUserHasRole runs two Requ.BelWhere queries in order. The first collects the role ids linked to
 * the user, and the second asks whether any of those roles in the role library has the requested
 * level.
 */
using System;
using System.Collections.Generic;
using ValnoVo.Core.Interfaces.Data;
using GARDELIANeedStuff;
using GARDELIANeedStuff.Models;

namespace ValnoVo.Infrastructure.Data
{
    public class UserReadMySqlRepository : IUserReadRepository
    {
        /// <summary>
        /// Receives the forwarded GetUserCoreByAuthkey and IsUserCoreHasService calls. It is set
        /// once in the constructor and never replaced.
        /// </summary>
        private readonly IUserReadRepository _userReadCacheRepository;

        public UserReadMySqlRepository(IUserReadRepository userReadCacheRepository)
        {
            // Compares the exact runtime type, so an instance of this same class is rejected with
            // an AggregateException, while any other implementation, a subclass included, is
            // accepted.
            if (userReadCacheRepository.GetType() == typeof(UserReadMySqlRepository))
            {
                throw new AggregateException("userReadCacheRepository cannot be type of UserReadMySqlRepository");
            }
            _userReadCacheRepository = userReadCacheRepository;
        }

        /// <summary>
        /// Метод получение экземпляра модели ученой записи по хешу авторизации.
        /// </summary>
        public UserCore GetUserCoreByAuthkey(string authkey)
        {
            // No lookup happens here; the wrapped repository does the whole search.
            return _userReadCacheRepository.GetUserCoreByAuthkey(authkey);
        }

        public bool IsUserCoreHasService(UserCore userCore, int serviceId)
        {
            return _userReadCacheRepository.IsUserCoreHasService(userCore, serviceId);
        }

        /// <summary>
        /// Метод проверки присутствия у пользователя роли
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="roleLib">Библиотека роли</param>
        /// <param name="roleLevel">Уровень роли</param>
        public bool IsUserHasRole(int userId, int roleLib, int roleLevel)
        {

            //  Получаем связи пользователя с ролями
            var links = Requ.BelWhere(920,
                Configuration.GARDELIA_MYSQL_CONNECTION_STRING,
                new List<FiltrGardeliaRead>()
                {
                    new FiltrGardeliaRead()
                    {
                        // Selects links from the user's side: A-side library "902", A-side id
                        // equal to userId, and B-side library equal to roleLib.
                        Field = FiltrFields.LibA,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>()
                        {
                            "902",
                        },
                    },
                    new FiltrGardeliaRead()
                    {
                        Field = FiltrFields.IdA,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>()
                        {
                            userId.ToString(),
                        },
                    },
                    new FiltrGardeliaRead()
                    {
                        Field = FiltrFields.LibB,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>()
                        {
                            roleLib.ToString(),
                        },
                    },
            });

            // With no links the user has no role in this library, so the method returns false
            // without running the second query, and an empty list never reaches the IN filter
            // below.
            if (links.Count == 0)
            {
                return false;
            }
            //  Создаем список роль-поиска сервиса ролей.
            List<string> roleIds = new List<string>();

            foreach (var link in links)
            {
                // id_b is gathered as strings because the IN filter takes its values as a list of
                // strings.
                roleIds.Add(link.id_b.ToString());
            }

            // The second query reads the library given by roleLib and matches records whose Id is
            // among the collected ids and whose Level equals roleLevel; any match gives true. For
            // example, links to roles 5 and 8 with roleLevel 2 give true if either record has
            // level 2. In the default unchecked context, the ushort cast keeps only the low 16
            // bits of roleLib.
            return Requ.BelWhere((ushort)roleLib, Configuration.GARDELIA_MYSQL_CONNECTION_STRING,
                new List<FiltrGardeliaRead>()
                {
                    new FiltrGardeliaRead()
                    {
                        Field = FiltrFields.Id,
                        Condition = FiltrCondition.IN,
                        Vals = roleIds,
                    },
                    new FiltrGardeliaRead()
                    {
                        Field = FiltrFields.Level,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>()
                        {
                            roleLevel.ToString(),
                        },
                    },
            }).Count != 0;
        }
    }
}

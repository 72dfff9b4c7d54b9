/*
 * Looks up role records by code in the library chosen by a service's CodeData, and appends
 * role-related change records to a modeling list. FindRole and FindRoles first check
 * IsRoleRequired and validate their codes. They then query through Requ.BelWhere with the
 * configured MySQL connection string, and wrap the matches or the failure in a response whose
 * Alert carries an HTTP-like status code. The two Modeling methods only append FieldsGARDELIA
 * entries to a list the caller owns, and ModelingCreateRole ties its entries together with a csv
 * id derived from the list's size.
 */
using System.Collections.Generic;
using System.Linq;
using GARDELIANeedStuff;
using GARDELIANeedStuff.Models;
using ValnoVo.AdmissionTools.Entities.Responses;
using ValnoVo.GARDELIAServices;

namespace ValnoVo.AdmissionTools.Entities
{
    /// <summary>
    /// Identifies a role record: Lib is the library it was searched in, taken from
    /// service.CodeData.Item1, while Id and Code come from the matched record.
    /// </summary>
    public class Role
    {
        public int Lib { get; set; }
        public int Id { get; set; }
        public string Code { get; set; }

        /// <summary>
        /// Role is set only on success; each failure returns early with Role left null and a 400 or
        /// 404 alert, so callers should check the alert before using Role.
        /// </summary>
        public static FindRoleResponse FindRole(GARDELIAServiceModel service, string roleCode)
        {
            if (!IsRoleRequired(service))
                return new FindRoleResponse()
                {
                    Alert = new Alert()
                    {
                        code = "400",
                        level = "error",
                        message = "Сервис не предполагает поиск кода",
                        title = "Неверный запрос"
                    }
                };

            if (string.IsNullOrEmpty(roleCode))
                return new FindRoleResponse()
                {
                    Alert = new Alert()
                    {
                        code = "400",
                        level = "error",
                        message = "Поле код не может быть пустым",
                        title = "Неверный запрос"
                    }
                };

            // Searches the library given by CodeData.Item1 for records whose code equals roleCode;
            // if several match, only the first one is used below.
            List<FieldsBel> bels = Requ.BelWhere(service.CodeData.Item1, Configuration.GARDELIA_MYSQL_CONNECTION_STRING, new List<FiltrGardeliaRead>()
                {
                    new FiltrGardeliaRead()
                    {
                        Field = FiltrFields.Code,
                        Condition = FiltrCondition.EQUALS,
                        Vals = new List<string>() { roleCode }
                    }
                });

            if (bels.Count == 0)
                return new FindRoleResponse()
                {
                    Alert = new Alert()
                    {
                        code = "404",
                        level = "error",
                        message = "Код не найден",
                        title = "Не найдено"
                    }
                };

            return new FindRoleResponse()
            {
                Role = new Role()
                {
                    Id = bels[0].id,
                    Code = bels[0].code,
                    Lib = service.CodeData.Item1
                },
                Alert = new Alert()
                {
                    code = "200",
                    level = "success",
                    message = "Код найден",
                    title = "Успешный запрос"
                }
            };
        }

        /// <summary>
        /// Every code is validated before any query, so a single null or empty entry rejects the
        /// whole request with a 400 and no roles.
        /// </summary>
        public static FindRolesResponse FindRoles(GARDELIAServiceModel service, List<string> roleCodes)
        {
            if (!IsRoleRequired(service))
                return new FindRolesResponse()
                {
                    Alert = new Alert()
                    {
                        code = "400",
                        level = "error",
                        message = "Сервис не предполагает поиск кода",
                        title = "Неверный запрос"
                    }
                };

            foreach (string roleCode in roleCodes)
            {
                if (string.IsNullOrEmpty(roleCode))
                    return new FindRolesResponse()
                    {
                        Alert = new Alert()
                        {
                            code = "400",
                            level = "error",
                            message = "Поле код не может быть пустым",
                            title = "Неверный запрос"
                        }
                    };
            }

            // A single IN query fetches all requested codes at once, using the caller's list
            // directly as the filter values.
            List<FieldsBel> bels = Requ.BelWhere(service.CodeData.Item1, Configuration.GARDELIA_MYSQL_CONNECTION_STRING, new List<FiltrGardeliaRead>()
                {
                    new FiltrGardeliaRead()
                    {
                        Field = FiltrFields.Code,
                        Condition = FiltrCondition.IN,
                        Vals = roleCodes
                    }
                });

            if (bels.Count == 0)
                return new FindRolesResponse()
                {
                    Alert = new Alert()
                    {
                        code = "404",
                        level = "error",
                        message = "Коды не найдены",
                        title = "Не найдено"
                    }
                };

            List<Role> roles = new List<Role>();
            // This is a copy, so removing matched codes leaves the caller's list intact. For
            // example, asking for A, B and C when only A and C exist leaves B here, so the
            // response holds the two found roles and a 404 naming 'B'.
            List<string> remainCodes = new List<string>(roleCodes);
            foreach (FieldsBel bel in bels)
            {
                remainCodes.Remove(bel.code);
                roles.Add(new Role()
                {
                    Id = bel.id,
                    Code = bel.code,
                    Lib = service.CodeData.Item1
                });
            }

            // A partial match still returns the roles that were found alongside the 404, unlike
            // the empty result above, which returns no roles.
            if (remainCodes.Count > 0)
                return new FindRolesResponse()
                {
                    Roles = roles,
                    Alert = new Alert()
                    {
                        code = "404",
                        level = "error",
                        message = $"Коды '{string.Join("', '", remainCodes)}' не найдены",
                        title = "Не найдено"
                    }
                };

            return new FindRolesResponse()
            {
                Roles = roles,
                Alert = new Alert()
                {
                    code = "200",
                    level = "success",
                    message = "Код найден",
                    title = "Успешный запрос"
                }
            };
        }
        /// <summary>
        /// Appends one add record for model bel that connects the user on side a to the role on
        /// side b, carrying the plain and csv ids of each side as given.
        /// </summary>
        public static void ModelingConnectUserToRole(ref List<FieldsGARDELIA> UMKBmodelingl, string roleLib, string roleId, string roleIdCsv, string userId, string userIdCsv)
        {
            UMKBmodelingl.Add(new FieldsGARDELIA
            {
                action = "add",
                model = "bel",
                lib = 920,
                level = "9112",
                lib_a = "902",
                id_a = userId,
                csv_id_a = userIdCsv,
                lib_b = roleLib,
                id_b = roleId,
                csv_id_b = roleIdCsv,
                value_a = "1"
            });
        }

        public static void ModelingCreateRole(ref List<FieldsGARDELIA> UMKBmodelingl, ushort lib, int level, string name)
        {
            // The csv id is the list size plus one, read before anything is added, so it equals
            // the 1-based position of the bel record below; with four existing entries it is "5".
            // It stays distinct across calls as long as entries are only appended.
            string csv_id = (UMKBmodelingl.Count + 1).ToString();

            UMKBmodelingl.Add(new FieldsGARDELIA
            {
                action = "add",
                model = "bel",
                lib = lib,
                level = level.ToString(),
                csv_id = csv_id
            });

            // The names and boolean records point back to the new bel record through csv_master_id
            // rather than a database id, so all three belong in the same list.
            UMKBmodelingl.Add(new FieldsGARDELIA
            {
                action = "add",
                model = "names",
                lib = lib,
                csv_master_id = csv_id,
                text = name
            });

            UMKBmodelingl.Add(new FieldsGARDELIA
            {
                action = "add",
                model = "boolean",
                lib = lib,
                csv_master_id = csv_id,
                field = "in_system",
                value = "1"
            });
        }

        /// <summary>
        /// True only when a service is given and the first item of its CodeData, the library that
        /// both Find methods search, is non-zero.
        /// </summary>
        public static bool IsRoleRequired(GARDELIAServiceModel service) { return service != null && service.CodeData != (0, 0) && service.CodeData.Item1 != 0; }
    }
}

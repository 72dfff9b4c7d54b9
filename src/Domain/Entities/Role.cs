/*
 * Looks up roles by code in the lib taken from a service's CodeData, and prepares record batches
 * that create a role or link a user to one. Both lookups pass through IsRoleRequired first and
 * report their outcome through an out alert alongside the returned value. FindRoles can return a
 * non-null list while the alert is an error. The Prepare methods only append FieldsUMKB entries to
 * a caller-owned list and tie the records together through csv ids, so the list's count at call
 * time matters.
 */
using System.Collections.Generic;
using ValnoVo.UMKBServices;
using UMKBNeedStuff;

namespace ValnoVo.Domain.Entities
{
    public class Role
    {
        public int Lib { get; set; }
        public int Id { get; set; }
        public string Code { get; set; }

        #region Methods
        public static Role FindRole(UMKBServiceModel service, string roleCode, out Alert alert)
        {
            if (!IsRoleRequired(service))
            {
                alert = new Alert { 
                    code = "400", 
                    level = "error", 
                    message = "Сервис не предполагает поиск кода", 
                    title = "Неверный запрос" 
                };
                return null;
            }
            // This check comes after the service gate, so a service without a usable lib reports
            // that error rather than the empty code.
            if (string.IsNullOrEmpty(roleCode))
            {
                alert = new Alert { 
                    code = "400", 
                    level = "error", 
                    message = "Поле код не может быть пустым", 
                    title = "Неверный запрос" 
                };
                return null;
            }
            List<fieldsBel> rolesReads = Requ.BelWhere(service.CodeData.lib, Configuration.UMKB_MYSQL_CONNECTION_STRING,
                new List<FiltrUmkbRead>()
                {
                    new FiltrUmkbRead
                    {
                        field = "code",
                        condition = FiltrCondition.EQUALS,
                        vals = new List<string>() { roleCode }
                    }
                });
            if (rolesReads.Count == 0)
            {
                alert = new Alert
                {
                    code = "404",
                    level = "error",
                    message = "Код не найден",
                    title = "Не найдено"
                };
                return null;
            }
            alert = new Alert()
            {
                code = "200",
                level = "success",
                message = "Код найден",
                title = "Успешный запрос"
            };
            // Only the first matching read becomes the role, and Lib comes from the service rather
            // than from the read.
            return new Role()
            {
                Id = rolesReads[0].id,
                Code = rolesReads[0].code,
                Lib = service.CodeData.lib
            };
        }
        public static List<Role> FindRoles(UMKBServiceModel service, List<string> roleCodes, out Alert alert)
        {
            if (!IsRoleRequired(service))
            {
                alert = new Alert
                {
                    code = "400",
                    level = "error",
                    message = "Сервис не предполагает поиск кода",
                    title = "Неверный запрос"
                };
                return null;
            }
            // Every code is validated before any read, so a single empty entry rejects the whole
            // batch with a null result.
            foreach (string value in roleCodes)
            {
                if (string.IsNullOrEmpty(value))
                {
                    alert = new Alert
                    {
                        code = "400",
                        level = "error",
                        message = "Поле код не может быть пустым",
                        title = "Неверный запрос"
                    };
                    return null;
                }
            }
            // One IN read fetches all codes at once, using the caller's list directly as the
            // filter values.
            List<fieldsBel> rolesReads = Requ.BelWhere(service.CodeData.lib, Configuration.UMKB_MYSQL_CONNECTION_STRING,
                new List<FiltrUmkbRead>()
                {
                    new FiltrUmkbRead
                    {
                        field = "code",
                        condition = FiltrCondition.IN,
                        vals = roleCodes
                    }
                });
            if (rolesReads.Count == 0)
            {
                alert = new Alert
                {
                    code = "404",
                    level = "error",
                    message = "Коды не найдены",
                    title = "Не найдено"
                };
                return null;
            }
            List<Role> result = new List<Role>();
            // A copy of the requested codes from which each read removes one matching occurrence,
            // so whatever remains was not found. For example, asking for a, b and c when reads
            // return a and c leaves ["b"]. That gives a list of two roles plus a 404 alert naming
            // 'b'.
            List<string> nonFinded = new List<string>(roleCodes);
            foreach (var r in rolesReads)
            {
                nonFinded.Remove(r.code);
                result.Add(new Role()
                {
                    Id = r.id,
                    Code = r.code,
                    Lib = service.CodeData.lib
                });
            }
            // A partial match still returns the found roles, so callers must check the alert code
            // as well as whether the result is null.
            if (nonFinded.Count != 0)
                alert = new Alert
                {
                    code = "404",
                    level = "error",
                    message = $"Коды '{string.Join("', '", nonFinded)}' не найдены",
                    title = "Не найдено"
                };
            else
                alert = new Alert()
                {
                    code = "200",
                    level = "success",
                    message = "Код найден",
                    title = "Успешный запрос"
                };
            return result;
        }

        /// <summary>
        /// Appends one bel link record. Side a holds the user's id and csv id, and side b holds the
        /// role's lib, id and csv id; the remaining numbers are fixed here.
        /// </summary>
        public static void PrepareModelingConnectUserToRole(ref List<FieldsUMKB> UMKBmodelingl, string roleLib, string roleId, string roleIdCsv, string userId, string userIdCsv)
        {
            UMKBmodelingl.Add(new FieldsUMKB
            {
                action = "add",
                model = "bel",
                mode = 1,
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
        public static void PrepareModelingCreateRole(ref List<FieldsUMKB> UMKBmodelingl, ushort lib, int level, string name)
        {
            // The csv id matches the 1-based position the bel record is about to take: with two
            // entries already in the list it becomes "3". The names and boolean records point back
            // to it through csv_master_id.
            string roleCsv = (UMKBmodelingl.Count + 1).ToString();
            UMKBmodelingl.Add(new FieldsUMKB
            {
                action = "add",
                model = "bel",
                lib = lib,
                level = level.ToString(),
                csv_id = roleCsv
            });
            UMKBmodelingl.Add(new FieldsUMKB
            {
                action = "add",
                model = "names",
                lib = lib,
                csv_master_id = roleCsv,
                text = name
            });
            UMKBmodelingl.Add(new FieldsUMKB
            {
                action = "add",
                model = "boolean",
                lib = lib,
                csv_master_id = roleCsv,
                field = "in_system",
                value = "1"
            });
        }

        /// <summary>
        /// Returns false for a null service, a (0, 0) CodeData or a zero lib, which makes both Find
        /// methods stop with a 400 alert before any read.
        /// </summary>
        public static bool IsRoleRequired(UMKBServiceModel service)
        {
            return !(service is null || service.CodeData == (0, 0) || service.CodeData.lib == 0);
        }
        #endregion
    }
}

/*
 * Resolves role codes against the lib taken from the service's CodeData, and prepares batches of
 * FieldsGARDELIA entries that create roles and link users to them. FindRole and FindRoles both
 * pass IsRoleRequired first, then validate the codes, then query bel rows by Code. Each reports
 * its outcome through the out alert and returns null on any rejection. The two Prepare methods
 * only append to the caller's list, and the entries refer to each other through csv ids that
 * depend on list positions.
 */
using ValnoVo.GARDELIAServices;
using GARDELIANeedStuff;
using GARDELIANeedStuff.Models;

namespace ValnoVo.Core.Entities;

public class Role
{
    public int Lib { get; set; }
    public int Id { get; set; }
    public string Code { get; set; }

    public static Role FindRole(
        GARDELIAServiceModel service,
        string roleCode,
        out Alert alert)
    {
        // Rejects a null service, or one whose lib is zero, before any query runs.
        if (!IsRoleRequired(service))
        {
            alert = new()
            {
                code = "400",
                level = "error",
                message = "Сервис не предполагает поиск кода",
                title = "Неверный запрос"
            };
            return null;
        }

        if (string.IsNullOrEmpty(roleCode))
        {
            alert = new()
            {
                code = "400",
                level = "error",
                message = "Поле код не может быть пустым",
                title = "Неверный запрос"
            };
            return null;
        }

        List<FieldsBel> belFields = Requ.BelWhere(
            service.CodeData.lib,
            Configuration.GARDELIA_MYSQL_CONNECTION_STRING,
            [
                new()
                {
                    Field = FiltrFields.Code,
                    Condition = FiltrCondition.EQUALS,
                    Vals = [roleCode]
                }
            ],
            -1,
            -1);

        if (belFields.Count == 0)
        {
            alert = new()
            {
                code = "404",
                level = "error",
                message = "Код не найден",
                title = "Не найдено"
            };
            return null;
        }

        alert = new()
        {
            code = "200",
            level = "success",
            message = "Код найден",
            title = "Успешный запрос"
        };

        // If several rows share the code, the first one becomes the role.
        return new()
        {
            Id = belFields[0].id,
            Code = belFields[0].code,
            Lib = service.CodeData.lib
        };
    }

    public static List<Role> FindRoles(
        GARDELIAServiceModel service,
        List<string> roleCodes,
        out Alert alert)
    {
        if (!IsRoleRequired(service))
        {
            alert = new()
            {
                code = "400",
                level = "error",
                message = "Сервис не предполагает поиск кода",
                title = "Неверный запрос"
            };
            return null;
        }

        // A null list throws here; a single empty or null code rejects the whole request.
        foreach (string code in roleCodes)
            if (string.IsNullOrEmpty(code))
            {
                alert = new()
                {
                    code = "400",
                    level = "error",
                    message = "Поле код не может быть пустым",
                    title = "Неверный запрос"
                };
                return null;
            }

        List<FieldsBel> belFields = Requ.BelWhere(
            service.CodeData.lib,
            Configuration.GARDELIA_MYSQL_CONNECTION_STRING,
            [
                new()
                {
                    Field = FiltrFields.Code,
                    Condition = FiltrCondition.IN,
                    Vals = roleCodes
                }
            ],
            -1,
            -1);

        if (belFields.Count == 0)
        {
            alert = new()
            {
                code = "404",
                level = "error",
                message = "Коды не найдены",
                title = "Не найдено"
            };
            return null;
        }

        List<Role> roles = [];
        // Works on a copy so the caller's list is left untouched. Remove drops one occurrence per
        // found row, so a code passed twice but found once stays listed as missing.
        List<string> roleCodesToCheck = new(roleCodes);

        foreach (var belField in belFields)
        {
            roleCodesToCheck.Remove(belField.code);
            roles.Add(new()
            {
                Id = belField.id,
                Code = belField.code,
                Lib = service.CodeData.lib
            });
        }

        // Roles found so far are returned even when some codes are missing, so callers must read
        // both the list and the alert: for codes admin and editor with only admin stored, the list
        // holds admin while the alert is a 404 that names editor.
        if (roleCodesToCheck.Count != 0)
            alert = new()
            {
                code = "404",
                level = "error",
                message = "Коды '" + string.Join("', '", roleCodesToCheck) + "' не найдены",
                title = "Не найдено"
            };
        else
            alert = new()
            {
                code = "200",
                level = "success",
                message = "Код найден",
                title = "Успешный запрос"
            };

        return roles;
    }

    public static void PrepareModelingConnectUserToRole(
        ref List<FieldsGARDELIA> UMKBmodelingl,
        string roleLib,
        string roleId,
        string roleIdCsv,
        string userId,
        string userIdCsv
    )
    {
        // Appends one bel entry that links the user, on side a, to the role, on side b, with
        // value_a set to 1; each side carries both an id and a csv id as given by the caller.
        UMKBmodelingl.Add(new FieldsGARDELIA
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

    public static void PrepareModelingCreateRole(
        ref List<FieldsGARDELIA> UMKBmodelingl,
        ushort lib,
        int level,
        string name
    )
    {
        // The csv id is the 1-based position the bel entry is about to take: with two entries
        // already in the list it is 3. The names and boolean entries that follow refer to it
        // through csv_master_id, so the bel entry must be added first.
        string roleCsvId = (UMKBmodelingl.Count + 1).ToString();
        UMKBmodelingl.Add(new FieldsGARDELIA
        {
            action = "add",
            model = "bel",
            mode = 3,
            lib = lib,
            level = level.ToString(),
            csv_id = roleCsvId
        });
        UMKBmodelingl.Add(new FieldsGARDELIA
        {
            action = "add",
            model = "names",
            lib = lib,
            csv_master_id = roleCsvId,
            text = name
        });
        UMKBmodelingl.Add(new FieldsGARDELIA
        {
            action = "add",
            model = "boolean",
            lib = lib,
            csv_master_id = roleCsvId,
            field = "in_system",
            value = "1"
        });
    }

    /// <summary>
    /// True only for a non-null service whose CodeData lib is nonzero; levelRange alone does not
    /// change the result.
    /// </summary>
    public static bool IsRoleRequired(GARDELIAServiceModel service) =>
        service is not null
            && service.CodeData != (0, 0)
            && service.CodeData.lib != 0;
}

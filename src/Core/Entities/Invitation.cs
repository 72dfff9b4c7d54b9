/*
 * Looks up an invitation by its code in the service's lib and builds it from two queries: a bel
 * query on Code gives the record id, then varchar rows whose MasterId is that id supply the
 * invited email and role ids. On failure it returns null and sets alert to explain why; on success
 * alert is an OK template.
 */
using ValnoVo.Templates;
using ValnoVo.GARDELIAServices;
using GARDELIANeedStuff;
using GARDELIANeedStuff.Models;

namespace ValnoVo.Core.Entities;

public class Invitation
{
    public int Id { get; set; }
    public string InvitedEmail { get; set; }
    public List<string> RoleIds { get; set; } = [];

    public static Invitation FindInvitation(
        GARDELIAServiceModel service,
        string code,
        out Alert alert)
    {
        var (lib, levelRange) = service.CodeData;
        // Only a fully zero CodeData is rejected; a zero lib with a nonzero levelRange still goes
        // on to query.
        if (lib == 0 && levelRange == 0)
        {
            alert = AlertTemplates.CustomBadRequest("Сервис не предполагает поиск приглашений.");
            return null;
        }
        List<FieldsBel> belFields = Requ.BelWhere(
            service.CodeData.lib,
            Configuration.GARDELIA_MYSQL_CONNECTION_STRING,
            [
                new(){
                    Field = FiltrFields.Code,
                    Condition = FiltrCondition.EQUALS,
                    Vals = [code]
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

        // If several rows share the code, only the first one is used.
        Invitation invitation = new() { Id = belFields[0].id };

        foreach (FieldsVarchar varchar in Requ.VarcharWhere(
            service.CodeData.lib,
            Configuration.GARDELIA_MYSQL_CONNECTION_STRING,
            [
                new()
                {
                    Field = FiltrFields.MasterId,
                    Condition = FiltrCondition.EQUALS,
                    Vals = [belFields[0].id.ToString()]
                }
            ],
            -1,
            -1))
        {
            // Fields with other names are ignored; each roleId row adds one role, while a repeated
            // invitedEmail keeps the last value.
            if (varchar.field == "invitedEmail")
                invitation.InvitedEmail = varchar.value;
            else if (varchar.field == "roleId")
                invitation.RoleIds.Add(varchar.value);
        }

        alert = AlertTemplates.CustomOK("Приглашение найдено", false);
        return invitation;
    }
}

/*
 * Looks up an invitation by its code and assembles it from two reads against the lib in the
 * service's CodeData. A bel read finds the record id, then a varchar read fetches the rows whose
 * master_id is that id. Every return path sets the out alert, and a null result always comes with
 * an error alert.
 */
using System.Collections.Generic;
using UMKBNeedStuff;
using ValnoVo.UMKBServices;
using ValnoVo.Templates;

namespace ValnoVo.Domain.Entities
{
    public class Invitation
    {
        public int Id { get; set; }
        public string InvitedEmail { get; set; }
        /// <summary>
        /// Starts empty so the varchar loop can add role ids without a null check, and it stays
        /// empty when no roleId rows exist.
        /// </summary>
        public List<string> RoleIds { get; set; } = new List<string>();

        public static Invitation FindInvitation(UMKBServiceModel service, string code, out Alert alert)
        {
            // CodeData is read directly, so the service must be non-null; a (0, 0) value ends the
            // lookup with a bad-request alert.
            if (service.CodeData == (0, 0))
            {
                alert = AlertTemplates.CustomBadRequest("Сервис не предполагает поиск приглашений.");
                return null;
            }
            List<fieldsBel> invitationsReads = Requ.BelWhere(service.CodeData.lib, Configuration.UMKB_MYSQL_CONNECTION_STRING,
                new List<FiltrUmkbRead>()
                {
                    new FiltrUmkbRead
                    {
                        field = "code",
                        condition = FiltrCondition.EQUALS,
                        vals = new List<string>() { code }
                    }
                });
            if (invitationsReads.Count == 0)
            {
                alert = new Alert()
                {
                    code = "404",
                    level = "error",
                    message = "Код не найден",
                    title = "Не найдено"
                };
                return null;
            }
            // Only the first matching read is used, so any other records sharing the code are
            // ignored.
            Invitation result = new Invitation
            {
                Id = invitationsReads[0].id,
            };
            List<fieldsVarchar> invitationVarchars = Requ.VarcharWhere(service.CodeData.lib, Configuration.UMKB_MYSQL_CONNECTION_STRING,
                new List<FiltrUmkbRead>()
                {
                    new FiltrUmkbRead()
                    {
                        field = "master_id",
                        condition = FiltrCondition.EQUALS,
                        vals = new List<string> { $"{invitationsReads[0].id}" }
                    }
                });
            // Rows are folded by field name. For example, rows invitedEmail, roleId "5" and roleId
            // "7" give one email and RoleIds ["5", "7"]. A repeated invitedEmail row overwrites
            // the earlier one, and other fields are skipped.
            foreach (fieldsVarchar variable in invitationVarchars)
            {
                switch (variable.field)
                {
                    case "invitedEmail":
                        result.InvitedEmail = variable.value;
                        break;
                    case "roleId":
                        result.RoleIds.Add(variable.value);
                        break;
                }
            }
            alert = AlertTemplates.CustomOK("Приглашение найдено");
            return result;

        }
    }
}

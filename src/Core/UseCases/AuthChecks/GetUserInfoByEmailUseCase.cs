/*
 * Answers a lookup by email from the cached LogUser map. A hit returns the EmailExists alert with
 * the user id, names, confirmation flag and linked service ids; a miss returns only the
 * EmailNotExists alert.
 */
using static CachedBilling.Data.Access;
using ValnoVo.Templates;
using GARDELIANeedStuff.Requests.Billing.AuthChecks;
using GARDELIANeedStuff.Responses.Billing.AuthChecks;

namespace ValnoVo.Core.UseCases.AuthChecks;

public class GetUserInfoByEmailUseCase
{
    public ResponseGetUserInfoByEmail Handle
    (
        RequestGetUserInfoByEmail request
    )
    {
        try
        {
            if (LogUser.TryGetValue(request.Email, out var user))
            {
                ResponseGetUserInfoByEmail response = new()
                {
                    Alert = AlertTemplates.EmailExists,
                    UserId = (int)user.userid.id,
                    FirstName = user.firstName,
                    LastName = user.lastName,
                    MiddleName = user.middleName,
                    IsEmailConfirmed = user.IsEmailConfirmed,
                    Services = new()
                };

                foreach (uint userServiceIndex in user.linksUserService)
                {
                    // Each link is an index into the cached UserService collection; applications
                    // whose value is not an integer are skipped without error.
                    if (int.TryParse(CachedBilling.Data.Access.UserService[(int)userServiceIndex].application, out var serviceIdToAdd))
                        response.Services.Add(serviceIdToAdd);
                }

                return response;
            }
            return new()
            {
                Alert = AlertTemplates.EmailNotExists
            };
        }
        catch (Exception ex)
        {
            // Any exception thrown above is turned into an alert response instead of propagating
            // to the caller.
            return new()
            {
                Alert = AlertTemplates.CatchException(ex)
            };
        }
    }
}

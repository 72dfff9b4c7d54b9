/*
 * Static handlers that answer authorization queries from the in-memory Data.Access caches. Rights
 * checks go to the AdmissionTools checkers. Their result and matched padlock are passed to the
 * monitoring sender without awaiting it, so the reply does not wait for monitoring. AuthCheck and
 * GetUserServicesByAuthKey both resolve an auth key to a device index, then to the device and its
 * user.
 */
using Data = CachedBilling.Data;
using System;
using System.Collections.Generic;
using ValnoVo.Core.UseCases.AuthChecks;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;
using GARDELIANeedStuff.Requests;
using GARDELIANeedStuff.Requests.Billing;
using GARDELIANeedStuff.Requests.Billing.AuthChecks;
using GARDELIANeedStuff.Responses.Billing;
using GARDELIANeedStuff.Responses.Billing.AuthChecks;

namespace ValnoVo.Application.Api
{
    public class AuthChecksControllers : BaseControllers
    {
        /// <summary>
        /// Проверка прав пользователя
        /// </summary>
        /// <param name="permit"></param>
        /// <returns></returns>
        public static Alert CheckRights(Permit permit)
        {
            Alert alert = ValnoVo.AdmissionTools.CheckRights.Check(permit, out Padlock lck);
            // The returned task is not awaited; with DummyMonitoringSender it is null.
            Configuration.MonitoringSender.SendCheckRightsAsync(permit, alert, lck);
            return alert;
        }

        /// <summary>
        /// Проверка прав пользователя, использующего новый формат образца запроса
        /// </summary>
        /// <param name="permit"></param>
        /// <returns></returns>
        public static AlertUserID CheckRightsUserId(Permit permit)
        {
            AlertUserID alert = ValnoVo.AdmissionTools.CheckRightsUserId.Check(permit, out Padlock lck);
            Configuration.MonitoringSender.SendCheckRightsUserIdAsync(permit, alert, lck);
            return alert;
        }


        public static ResponseGetUserInfoByEmail GetUserInfoByEmail(RequestGetUserInfoByEmail request)
        {
            // A new use case instance handles each request.
            return new GetUserInfoByEmailUseCase().Handle(request);
        }

        /// <summary>
        /// Accepts a key only if it maps to a device whose last request was under 30 whole days
        /// ago, or whose user is a guest. On success, last_request is reset to now, which slides
        /// the window forward.
        /// </summary>
        public static Alert AuthCheck(string authkey)
        {
            if (Data.Access.AuthKey.TryGetValue(authkey, out uint tt))
            {
                DateTime dtn = DateTime.Now;
                GARDELIANeedStuff.AuthkeyDevice adefl = Data.Access.UserDevice[tt];
                // Days counts whole days, so 29 days 23 hours passes and exactly 30 days fails.
                // The guest check lets a guest's key outlive that window.
                if ((dtn - adefl.last_request).Days < 30 || (adefl.userid != null && Data.Access.IdUser.TryGetValue(adefl.userid.id, out GARDELIANeedStuff.UserCore user) && user.IsGuest))
                {
                    adefl.last_request = dtn;
                    return new Alert() { code = $"200", title = "", message = "", level = "success" };
                }
            }
            // Unknown keys and expired non-guest devices both end here.
            return new Alert()
            {
                code = $"Forbidden",
                title = "Ошибка авторизации",
                message = "",
                level = "error",
                sticky = false
            };
        }

        public static ResponseUserServices GetUserServicesByAuthKey(RequestUserServicesByAuthKey request)
        {
            ResponseUserServices response = new ResponseUserServices();
            if (Data.Access.AuthKey.TryGetValue(request.authkey, out uint deviceIndex))
            {
                GARDELIANeedStuff.AuthkeyDevice device = Data.Access.UserDevice[deviceIndex];
                UserCore user = Data.Access.IdUser[device.userid.id];

                response.result = new List<UserService>();
                foreach (uint item in user.linksUserService)
                {
                    GARDELIANeedStuff.Padlock padlock = Data.Access.UserService[(int)item];
                    // A non-numeric application gives service_id 0, since TryParse sets id to 0 on
                    // failure.
                    _ = int.TryParse(padlock.application, out int id);
                    // Status 1 maps to active and -1 to locked. Any other value, such as the 0
                    // that RecordRights writes for expired padlocks, leaves both false. Unlike
                    // AuthCheck, no expiry check is made here.
                    response.result.Add(new UserService()
                    {
                        service_id = id,
                        day_limit = padlock.day_limit,
                        minute_limit = padlock.minute_limit,
                        rate_limit = padlock.rate_limit,
                        total_limit = padlock.total_limit,
                        total_request = padlock.total_request,

                        date_stop = padlock.date_stop,

                        isActive = padlock.status == 1,
                        isLocked = padlock.status == -1,
                    });
                }
                response.alert = Templates.AlertTemplates.AccessAllowed;
            }
            else
            {
                // With an unknown key only the alert is set; result is not filled.
                response.alert = Templates.AlertTemplates.BadAuthKey;
            }

            return response;
        }
    }
}

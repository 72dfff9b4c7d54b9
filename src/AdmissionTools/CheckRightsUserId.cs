/*
 * Decides whether a request may use an API service, returns the verdict as an AlertUserID and
 * updates the usage counters of the cached Padlock that grants access. Check resolves the caller
 * in one of two ways: by service key, which maps straight to a UserService position, or by auth
 * key, which maps to a device and then to the user's active padlock for the requested application.
 * A request with neither key resolved gets BadKey. Rights applies its checks in a fixed order:
 * application match, window resets, expiry, status, total, daily, per-minute and rate limits, then
 * gateway locks. It counts the request only when every check passes. The counters live on the
 * shared cached Padlock, so later requests see every change.
 */
using System;
using System.Collections.Generic;
using ValnoVo.Templates;
using ValnoVo.GARDELIAServices;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;

namespace ValnoVo.AdmissionTools
{
    public class CheckRightsUserId
    {
        /// <summary>
        /// lck returns the padlock that was examined. It stays null on the early failures of the
        /// key path and on BadKey.
        /// </summary>
        public static AlertUserID Check(Permit permit, out Padlock lck)
        {
            Alert alert = null;
            uint userid = 0;
            lck = null;

            // A service key takes priority: when the key resolves, any authkey in the permit is
            // ignored.
            if (!String.IsNullOrWhiteSpace(permit.key)
                && CachedBilling.Data.Access.Key.TryGetValue(permit.key, out uint userServiceId))
            {
                int lockId = (int)userServiceId;
                AlertUserID alertUserID;

                // The guards run in order: position beyond the UserService list, empty slot, then
                // padlock without userid. Each returns its own alert with userid 0 while lck is
                // still null.
                if(CachedBilling.Data.Access.UserService.Count <= lockId)
                {
                    alertUserID = new AlertUserID()
                    {
                        alert = AlertTemplates.UserServiceOutOfRange,
                        userid = userid
                    };
                    return alertUserID;
                }

                if (CachedBilling.Data.Access.UserService[lockId] == null)
                {
                    alertUserID = new AlertUserID()
                    {
                        alert = AlertTemplates.UserServiceIsNull,
                        userid = userid
                    };
                    return alertUserID;
                }

                if (CachedBilling.Data.Access.UserService[lockId].userid == null)
                {
                    alertUserID = new AlertUserID()
                    {
                        alert = AlertTemplates.UserServiceUserIdIsNull,
                        userid = userid
                    };
                    return alertUserID;
                }

                userid = CachedBilling.Data.Access.UserService[lockId].userid.id;
                
                lck = CachedBilling.Data.Access.UserService[lockId];

                // The key path passes checkConnectedServices as true, so a key for one service can
                // also reach services that ConnectedGARDELIAServices lets it skip checks for.
                return Rights(lck, permit, userid, true);
            }
            else if (!String.IsNullOrWhiteSpace(permit.authkey)
                && CachedBilling.Data.Access.AuthKey.TryGetValue(permit.authkey, out uint authkeyUserId))
            {
                // The auth key maps to a device position, and that device's user id selects the
                // cached UserCore.
                userid = CachedBilling.Data.Access.UserDevice[authkeyUserId].userid.id;
                CachedBilling.Data.Access.IdUser.TryGetValue(userid, out UserCore userCore);
                List<string> Applications = new List<string>();
                // The first padlock with the requested application and status 1 goes to Rights.
                // Padlocks for that application with another status are only listed. If none
                // matches, lck remains the last padlock scanned, or null when the user has none.
                foreach (uint i in userCore.linksUserService)
                {
                    lck = CachedBilling.Data.Access.UserService[(int)i];
                    if (lck.application == permit.application && lck.status == 1)
                    {
                        return Rights(lck, permit, userid, false);
                    }
                    Applications.Add(lck.application);
                }

                // Without an active padlock, services flagged ByPassUserCheck are still allowed,
                // and the response lists the applications of all the user's padlocks.
                if (GARDELIAServiceMethods.GetServiceByIdOrDefault(permit.application).ByPassUserCheck)
                    alert = AlertTemplates.AccessAllowed;
                else
                    alert = AlertTemplates.ServiceBlockedOrNotSupported;

                return new AlertUserID()
                {
                    userid = userid,
                    applications = Applications,
                    alert = alert
                };
            }
            else
            {
                // Neither key resolved, so the response carries userid 0.
                alert = AlertTemplates.BadKey;

                return new AlertUserID()
                {
                    userid = userid,
                    alert = alert
                };
            }
        }

        /// <summary>
        /// Runs the access checks for one padlock and counts the request when all of them pass.
        /// Every rejection returns before any counter is incremented, although the minute and day
        /// windows and the rate timestamp may already have been reset.
        /// </summary>
        private static AlertUserID Rights(Padlock lck, Permit permit, uint user_id, bool checkConnectedServices)
        {
            // RequestCount is clamped to at least 1: null gives 1, 0 gives 1 and 5 gives 5.
            uint requestCount = (permit.RequestCount ?? 1) > 1 ? (permit.RequestCount ?? 1) : 1;
            // The auth-key path requires an exact application match. The key path also accepts a
            // requested application that the padlock's application may serve as a connected
            // service.
            if (lck.application == permit.application || checkConnectedServices && ConnectedGARDELIAServices.CanServiceSkipCheckForRequestedService(lck.application, permit.application))
            {
                DateTime dt = DateTime.Now;

                // The minute window restarts once more than 60 seconds have passed since
                // minute_fix. After 61 s minute_request returns to 0; at exactly 60 s it does not.
                TimeSpan timeSpan = dt.Subtract(lck.minute_fix);
                double def = timeSpan.TotalSeconds;

                if (def > 60)
                {
                    lck.minute_fix = dt;
                    lck.minute_request = 0;
                }

                // The daily counter resets when the calendar date differs from date_fix, so the
                // window ends at local midnight rather than after a rolling 24 hours.
                if (lck.date_fix != dt.Date)
                {
                    lck.date_fix = dt.Date;
                    lck.day_request = 0;
                }
                // A date_stop of DateTime.MinValue means no expiry. Any other date already in the
                // past yields 402 whatever the status.
                if (lck.date_stop != DateTime.MinValue && lck.date_stop < dt)
                {
                    return new AlertUserID()
                    {
                        userid = user_id,
                        applications = new List<string>() { lck.application },
                        alert = new Alert
                        {
                            code = "402",
                            title = "Payment Required",
                            message = "Закончился срок действия лицензии. Необходима оплата.",
                            level = "error",
                            sticky = true
                        }
                    };
                }

                // Status 0 gives 402 and a negative status gives 423. Every status below 1 returns
                // here, so the limit checks below apply only to status 1 and above.
                if (lck.status < 1)
                {
                    if (lck.status == 0)
                    {
                        return new AlertUserID()
                        {
                            userid = user_id,
                            applications = new List<string>() { lck.application },
                            alert = new Alert
                            {
                                code = "402",
                                title = "Payment Required",
                                message = "Ключ деактивирован. Для доступа к сервису необходимо продлить лицензию.",
                                level = "error",
                                sticky = true
                            }
                        };
                    }
                    else if (lck.status < 0)
                    {
                        return new AlertUserID()
                        {
                            userid = user_id,
                            applications = new List<string>() { lck.application },
                            alert = new Alert
                            {
                                code = "423",
                                title = "Locked",
                                message = "Ключ заблокирован. Для активации ключа необходимо обратиться к администратору сервиса.",
                                level = "error",
                                sticky = true
                            }
                        };
                    }
                }
                else
                {
                    // A limit of 0 disables its check. The total check uses >, so with total_limit
                    // 100 a request at total_request 100 still passes and raises the count to 101;
                    // only the next request is refused.
                    if (lck.total_limit > 0 && lck.total_request > lck.total_limit)
                    {
                        return new AlertUserID()
                        {
                            userid = user_id,
                            applications = new List<string>() { lck.application },
                            alert = new Alert
                            {
                                code = "402",
                                title = "Payment Required",
                                message = "Закончился лимит по общему количеству запросов. Необходима оплата.",
                                level = "error",
                                sticky = true
                            }
                        };
                    }
                    // A batch is also checked against what remains of the total. With limit 100,
                    // total 95 and requestCount 10, 105 > 100 refuses the batch, while a single
                    // request would pass.
                    if (requestCount > 1 && lck.total_limit > 0 && lck.total_request + requestCount > lck.total_limit)
                    {
                        return new AlertUserID()
                        {
                            userid = user_id,
                            applications = new List<string>() { lck.application },
                            alert = new Alert
                            {
                                code = "402",
                                title = "Payment Required",
                                message = "Такой запрос расценен как множественный превышающий лимит по общему количеству запросов. Необходимо уменьшить кол-во элементов в запросе. Или необходима оплата.",
                                level = "error",
                                sticky = true
                            }
                        };
                    }
                    // The day and minute checks use >=, so with day_limit 50 the request that
                    // brings day_request to 50 is the last one allowed that day.
                    if (lck.day_limit > 0 && lck.day_request >= lck.day_limit)
                    {
                        return new AlertUserID()
                        {
                            userid = user_id,
                            applications = new List<string>() { lck.application },
                            alert = new Alert
                            {
                                code = "429",
                                title = "Too Many Requests",
                                message = "Превышен лимит по количеству запросов за сутки.",
                                level = "error",
                                sticky = false
                            }
                        };
                    }
                    if (lck.minute_limit > 0 && lck.minute_request >= lck.minute_limit)
                    {
                        return new AlertUserID()
                        {
                            userid = user_id,
                            applications = new List<string>() { lck.application },
                            alert = new Alert
                            {
                                code = "429",
                                title = "Too Many Requests",
                                message = "Превышен лимит по количеству запросов за минуту.",
                                level = "error",
                                sticky = false
                            }
                        };
                    }

                    // last_request is updated before the rate check, so a request refused for rate
                    // still restarts the interval. Requests refused by earlier checks leave it
                    // unchanged.
                    timeSpan = dt.Subtract(lck.last_request);
                    double poll = timeSpan.TotalSeconds;

                    lck.last_request = dt;

                    // rate_limit is a minimum gap in seconds. With rate_limit 2, a request 1.5 s
                    // after the previous one is refused.
                    if (lck.rate_limit > 0 && lck.rate_limit > poll)
                    {
                        return new AlertUserID()
                        {
                            userid = user_id,
                            applications = new List<string>() { lck.application },
                            alert = new Alert
                            {
                                code = "429",
                                title = "Too Many Requests",
                                message = "Cлишком высокая частота запросов",
                                level = "error",
                                sticky = false
                            }
                        };
                    }
                }

                // allLock stays 1 when the padlock has no gateway locks, so such padlocks admit
                // the request without any gateway.
                int allLock = 1;

                if (lck.Locks.Count > 0)
                {
                    allLock = 0;
                    try
                    {
                        // Each distinct lib in libids becomes a gateway of lib 910 with that lib
                        // as its id and action 0. These gateways are appended to permit.gateway,
                        // so the caller's permit object is changed.
                        if (permit.libids != null)
                        {
                            List<Gateway> fillGateway = new List<Gateway>();
                            HashSet<ushort> cache = new HashSet<ushort>();
                            foreach (GARDELIANeedStuff.Pair pair in permit.libids)
                            {
                                if (!cache.Contains(pair.lib))
                                {
                                    fillGateway.Add(new Gateway()
                                    {
                                        LibId = new LibId() { lib = 910, id = (uint)pair.lib },
                                        action = 0,
                                    });
                                    cache.Add(pair.lib);
                                }
                            }

                            if (permit.gateway == null)
                                permit.gateway = new List<Gateway>();

                            permit.gateway.AddRange(fillGateway);

                        }

                        if (permit.gateway == null)
                        {
                            return new AlertUserID()
                            {
                                userid = user_id,
                                applications = new List<string>() { lck.application },
                                alert = new Alert
                                {
                                    code = "403",
                                    title = "Forbidden",
                                    message = "Не указаны шлюзы",
                                    level = "error",
                                    sticky = false
                                }
                            };
                        }


                        // Every gateway must pass. A lock with value_a below 1 gives 423, and an
                        // action above value_d gives 403. A gateway without its own lock is
                        // accepted only through the fallback locks below; otherwise it gives 405.
                        foreach (Gateway i in permit.gateway)
                        {
                            Pair pair = new Pair(i.LibId.lib, i.LibId.id);
                            if (lck.Locks.TryGetValue(pair, out Bolt bolt))
                            {
                                if (bolt.value_a < 1)
                                {

                                    return new AlertUserID()
                                    {
                                        userid = user_id,
                                        applications = new List<string>() { lck.application },
                                        alert = new Alert
                                        {
                                            code = "423",
                                            title = "Locked",
                                            message = "Доступ к шлюзу заблокирован, обратитесь к администратору сервиса",
                                            level = "danger",
                                            sticky = false
                                        }
                                    };
                                }
                                if (i.action > bolt.value_d)
                                {

                                    return new AlertUserID()
                                    {
                                        userid = user_id,
                                        applications = new List<string>() { lck.application },
                                        alert = new Alert
                                        {
                                            code = "403",
                                            title = "Forbidden",
                                            message = "Действие над шлюзом ограничено, обратитесь к администратору сервиса",
                                            level = "danger",
                                            sticky = false
                                        }
                                    };
                                }
                                allLock++;
                            }
                            else
                            {
                                // A gateway of lib 910 passes if the padlock holds the lock (910,
                                // 1018), and one of lib 911 passes if it holds (910, 10000). Any
                                // other lib falls through to 405.
                                switch (i.LibId.lib)
                                {
                                    case 910:
                                        if (lck.Locks.ContainsKey(new Pair { lib = 910, id = 1018 })) { allLock++; continue; }
                                        break;
                                    case 911:
                                        if (lck.Locks.ContainsKey(new Pair { lib = 910, id = 10000 })) { allLock++; continue; }
                                        break;
                                }
                                return new AlertUserID()
                                {
                                    userid = user_id,
                                    applications = new List<string>() { lck.application },
                                    alert = new Alert
                                    {
                                        code = "405",
                                        title = "Method Not Allowed",
                                        message = "Доступ к шлюзу по выбранному методу ограничен",
                                        level = "error",
                                        sticky = false
                                    }
                                };
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception while checking gateways becomes an alert with userid 0 and
                        // no applications.
                        return new AlertUserID()
                        {
                            userid = 0,
                            applications = null,
                            alert = AlertTemplates.CatchException(e)
                        };
                    }
                }
                // allLock counts the gateways that passed. If the padlock has locks but the
                // gateway list is empty, allLock stays 0 and the request ends in the 403 below.
                if (allLock > 0)
                {
                    // This is the only place counters change: minute and day rise by 1, total
                    // rises by requestCount and actual_request rises by 1.
                    lck.minute_request++;
                    lck.day_request++;
                    if (requestCount > 1)
                        lck.total_request = lck.total_request + requestCount;
                    else
                        lck.total_request++;
                    lck.actual_request++;

                    return new AlertUserID()
                    {
                        userid = user_id,
                        applications = new List<string>() { lck.application },
                        alert = AlertTemplates.AccessAllowed
                    };
                }
                else
                {
                    return new AlertUserID()
                    {
                        userid = user_id,
                        applications = new List<string>() { lck.application },
                        alert = new Alert
                        {
                            code = "403",
                            title = "Forbidden",
                            message = "Доступ к данному API невозможен, так как не указаны параметры шлюза",
                            level = "error",
                            sticky = false
                        }
                    };
                }
            }
            else
            {
                // Reached when the application does not match and no connected-service rule
                // applies.
                return new AlertUserID()
                {
                    userid = user_id,
                    applications = new List<string>() { lck.application },
                    alert = new Alert
                    {
                        code = "403",
                        title = "Forbidden",
                        message = "Доступ к данному API по указанному ключу невозможен",
                        level = "error",
                        sticky = false
                    }
                };
            }
        }
    }

}

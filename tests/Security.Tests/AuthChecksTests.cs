/*
 * Tests the rights and auth-key checks of AuthChecksControllers against rows written straight into
 * the database. Each scenario registers and confirms a user through the TestBase helpers, then
 * adds rows with Sql. It reloads the cache with LoadControllers.Load, because the cache is filled
 * from the database at load time. It then calls a controller and reads the counters back from
 * Access. Every direct database change in this class is followed by a reload before the next
 * check.
 */
using System.Globalization;
using CachedBilling.Data;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;
using GARDELIANeedStuff.Requests.Billing;
using GARDELIANeedStuff.Requests.Billing.AuthChecks;
using GARDELIANeedStuff.Requests.Billing.Guest;
using ValnoVo;
using ValnoVo.Application.Api;
using ValnoVo.Templates;
using Xunit;

namespace Security.Tests;

public class AuthChecksTests : TestBase
{
    /// <summary>
    /// Registers and confirms the address, then reads the user id from the cache entry keyed by
    /// that e-mail.
    /// </summary>
    private static uint Registered(string email)
    {
        RegisterConfirmed(email);
        return Access.LogUser[email].userid.id;
    }

    /// <summary>Новая строка lib_905 услуги app пользователя с ключом сервиса key, статусом и атрибутами (double или date); кэш перезагружается</summary>
    private static int Keyed(uint user, string key, string app = "1", int status = 1, params (string field, object value)[] attrs)
    {
        // The insert and LAST_INSERT_ID go in one Sql call, and the text it returns is parsed as
        // the new row's id, which the attribute rows below use as master_id.
        int id = int.Parse(Sql($"INSERT INTO lib_905 (level, lib_a, id_a, lib_b, id_b, value_a, code) VALUES (9115, 902, {user}, 99, {app}, {status}, '{key}'); SELECT LAST_INSERT_ID()"));
        foreach (var (field, value) in attrs)
            Sql(value is DateTime d
                ? $"INSERT INTO lib_905_date (master_id, field, value) VALUES ({id}, '{field}', '{d:yyyy-MM-dd HH:mm:ss}')"
                : $"INSERT INTO lib_905_double (master_id, field, value) VALUES ({id}, '{field}', {Convert.ToString(value, CultureInfo.InvariantCulture)})");
        // Reload so the new key is present in Access.Key before the caller checks it.
        LoadControllers.Load();
        return id;
    }

    /// <summary>
    /// Access.Key gives the index of the service inside Access.UserService.
    /// </summary>
    private static Padlock Lock(string key) => Access.UserService[(int)Access.Key[key]];

    private static AlertUserID Check(string key, string app = "1", uint? count = null, List<Gateway> gateway = null, List<Pair> libids = null)
        => AuthChecksControllers.CheckRightsUserId(new Permit { key = key, application = app, RequestCount = count, gateway = gateway, libids = libids });

    private static void AssertCounters(Padlock p, uint total, uint day, uint minute, uint actual)
        => Assert.Equal((total, day, minute, actual), (p.total_request, p.day_request, p.minute_request, p.actual_request));

    [Fact]
    public void CheckRights_ByServiceKey_AllowsAndCounts()
    {
        Keyed(Registered("key@example.com"), "k1");

        Assert.Equal("200", AuthChecksControllers.CheckRights(new Permit { key = "k1", application = "1" }).code);
        Assert.Equal("200", AuthChecksControllers.CheckRights(new Permit { key = "k1", application = "1", RequestCount = 3 }).code);

        // The calls carried no count and a count of 3: total grows by 1 + 3 = 4, while day, minute
        // and actual count calls, 2.
        AssertCounters(Lock("k1"), total: 4, day: 2, minute: 2, actual: 2);
    }

    [Fact]
    public void CheckRightsUserId_ByAuthKey_AllowsAndCounts_OnlyForTheUsersActiveServices()
    {
        uint uid = Registered("auth@example.com");
        string authkey = Login("auth@example.com");

        var ok = AuthChecksControllers.CheckRightsUserId(new Permit { authkey = authkey, application = "2" });
        Assert.Equal(("200", uid), (ok.alert.code, ok.userid));
        // On success, applications holds only the checked application. On refusal below, it lists
        // the user's applications, 1 and 2, from confirmation.
        Assert.Equal(["2"], ok.applications);
        var service2 = Access.UserService.Single(p => p.userid.id == uid && p.application == "2");
        AssertCounters(service2, total: 1, day: 1, minute: 1, actual: 1);

        var lacking = AuthChecksControllers.CheckRightsUserId(new Permit { authkey = authkey, application = "3" });
        Assert.Same(AlertTemplates.ServiceBlockedOrNotSupported, lacking.alert);
        Assert.Equal(["1", "2"], lacking.applications);

        // value_a 0 on the row for application 2 turns it into the same refusal as an application
        // the user never had.
        Sql($"UPDATE lib_905 SET value_a = 0 WHERE lib_a = 902 AND id_a = {uid} AND id_b = 2");
        LoadControllers.Load();
        Assert.Same(AlertTemplates.ServiceBlockedOrNotSupported, AuthChecksControllers.CheckRightsUserId(new Permit { authkey = authkey, application = "2" }).alert);
    }

    [Fact]
    public void CheckRightsUserId_Limits_RefuseWithoutCounting()
    {
        uint uid = Registered("lim@example.com");
        // Each key isolates one limit. minute: a limit of 1. day: the counter already at its limit
        // of 5, with a request just now. total: already past its limit. multi: one below the
        // limit. rate: a rate limit with the last request 10 seconds ago.
        Keyed(uid, "min", attrs: ("minute_limit", 1));
        Keyed(uid, "day", attrs: [("day_limit", 5), ("day_request", 5), ("last_request", DateTime.Now)]);
        Keyed(uid, "total", attrs: [("total_limit", 10), ("total_request", 11)]);
        Keyed(uid, "multi", attrs: [("total_limit", 10), ("total_request", 9)]);
        Keyed(uid, "rate", attrs: [("rate_limit", 3600), ("last_request", DateTime.Now.AddSeconds(-10))]);

        Assert.Equal("200", Check("min").alert.code);
        var minute = Check("min").alert;
        Assert.Equal("429", minute.code);
        Assert.Contains("за минуту", minute.message);
        // The refused second call leaves every counter at 1, so a refusal counts nothing.
        AssertCounters(Lock("min"), total: 1, day: 1, minute: 1, actual: 1);

        var day = Check("day").alert;
        Assert.Equal("429", day.code);
        Assert.Contains("за сутки", day.message);
        Assert.Equal(5u, Lock("day").day_request);

        var total = Check("total").alert;
        Assert.Equal("402", total.code);
        Assert.Contains("общему количеству", total.message);

        // With 9 of 10 used, a count of 2 would reach 11 and is refused as a multiple request. A
        // count of 1 passes and brings total to exactly 10.
        var multi = Check("multi", count: 2).alert;
        Assert.Equal("402", multi.code);
        Assert.Contains("множественный", multi.message);
        Assert.Equal("200", Check("multi", count: 1).alert.code);
        Assert.Equal(10u, Lock("multi").total_request);

        var rate = Check("rate").alert;
        Assert.Equal("429", rate.code);
        Assert.Contains("частота", rate.message);
        // All counters stay 0 after the rate refusal.
        AssertCounters(Lock("rate"), total: 0, day: 0, minute: 0, actual: 0);
    }

    [Fact]
    public void CheckRightsUserId_ExpiryAndStatus()
    {
        uint uid = Registered("status@example.com");
        // date_stop yesterday makes the key expired and tomorrow keeps it paid. status 0 and -1
        // are expected to give 402 and 423.
        Keyed(uid, "expired", attrs: ("date_stop", DateTime.Now.AddDays(-1)));
        Keyed(uid, "paid", attrs: ("date_stop", DateTime.Now.AddDays(1)));
        Keyed(uid, "off", status: 0);
        Keyed(uid, "locked", status: -1);

        var expired = Check("expired").alert;
        Assert.Equal("402", expired.code);
        Assert.Contains("срок действия", expired.message);
        Assert.Equal("200", Check("paid").alert.code);

        var off = Check("off").alert;
        Assert.Equal("402", off.code);
        Assert.Contains("деактивирован", off.message);
        Assert.Equal("423", Check("locked").alert.code);
        AssertCounters(Lock("off"), total: 0, day: 0, minute: 0, actual: 0);
    }

    [Fact]
    public void CheckRightsUserId_GatewayLocks()
    {
        int id = Keyed(Registered("gw@example.com"), "gw");
        // Two rows under the service row, for gateways 5 and 6. The checks below expect action 2
        // allowed on 5 and action 3 there refused with 403. Gateway 6 is expected to be locked
        // with 423, and gateway 7, which has no row, to give 405.
        Sql($"INSERT INTO lib_905 (lib_a, id_a, lib_b, id_b, value_a, value_d) VALUES (905, {id}, 910, 5, 1, 2), (905, {id}, 910, 6, 0, 9)");
        LoadControllers.Load();
        static List<Gateway> G(uint id, int action) => [new Gateway { LibId = new LibId { lib = 910, id = id }, action = action }];

        Assert.Equal("200", Check("gw", gateway: G(5, 2)).alert.code);
        // A libids pair starting with 5 passes as well, and it is counted like a gateway call.
        Assert.Equal("200", Check("gw", libids: [new Pair(5, 77)]).alert.code);
        AssertCounters(Lock("gw"), total: 2, day: 2, minute: 2, actual: 2);

        var action = Check("gw", gateway: G(5, 3)).alert;
        Assert.Equal("403", action.code);
        Assert.Contains("Действие над шлюзом", action.message);
        Assert.Equal("423", Check("gw", gateway: G(6, 0)).alert.code);
        Assert.Equal("405", Check("gw", gateway: G(7, 0)).alert.code);

        // A missing gateway list and an empty one are both 403 but with different messages.
        // Counters stay at 2 through all the refusals.
        var none = Check("gw").alert;
        Assert.Equal("403", none.code);
        Assert.Contains("Не указаны шлюзы", none.message);
        var empty = Check("gw", gateway: []).alert;
        Assert.Equal("403", empty.code);
        Assert.Contains("не указаны параметры шлюза", empty.message);
        AssertCounters(Lock("gw"), total: 2, day: 2, minute: 2, actual: 2);
    }

    [Fact]
    public void CheckRightsUserId_KeyOfAnotherService_PassesOnlyWhereAllowed_UnknownKeyIsBad()
    {
        uint uid = Registered("conn@example.com");
        Keyed(uid, "an", app: "3");

        // A key of service 3 used for application 1 passes and reports application 3, while
        // application 2 is refused with 403.
        var forOffice = Check("an", app: "1");
        Assert.Equal(("200", uid), (forOffice.alert.code, forOffice.userid));
        Assert.Equal(["3"], forOffice.applications);
        var forMonitor = Check("an", app: "2").alert;
        Assert.Equal("403", forMonitor.code);
        Assert.Contains("по указанному ключу невозможен", forMonitor.message);

        // Unknown key and unknown authkey return the very same BadKey instance, so Assert.Same
        // holds.
        Assert.Same(AlertTemplates.BadKey, AuthChecksControllers.CheckRights(new Permit { key = "nope", application = "1" }));
        Assert.Same(AlertTemplates.BadKey, AuthChecksControllers.CheckRights(new Permit { authkey = "nope", application = "1" }));
    }

    [Fact]
    public void AuthCheck_FreshKeyPasses_UnknownAndStaleRefused_StaleGuestPasses()
    {
        RegisterConfirmed("dev@example.com");
        string authkey = Login("dev@example.com");
        Assert.Equal("200", AuthChecksControllers.AuthCheck(authkey).code);
        Assert.Equal("Forbidden", AuthChecksControllers.AuthCheck("no-such-key").code);

        string guest = GuestControllers.Create(new RequestCreate { Application = "1" }, Phone).Authkey;
        // Moves every device's last_request 31 days back. After the reload the user's key is
        // refused, but the guest key passes and its last_request is set to now, which is checked
        // within one minute.
        Sql("UPDATE lib_146_date SET value = NOW() - INTERVAL 31 DAY WHERE field = 'last_request'");
        LoadControllers.Load();

        Assert.Equal("Forbidden", AuthChecksControllers.AuthCheck(authkey).code);
        Assert.Equal("200", AuthChecksControllers.AuthCheck(guest).code);
        Assert.True(DateTime.Now - Access.UserDevice[Access.AuthKey[guest]].last_request < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void GetUserInfoByEmail_NamesConfirmationServices_UnknownIs204()
    {
        uint uid = Registered("info@example.com");
        Assert.Equal("Иванов", AuthChecksControllers.GetUserInfoByEmail(new RequestGetUserInfoByEmail { Email = "info@example.com" }).LastName);
        // A second user is registered but not confirmed, so IsEmailConfirmed can be compared.
        Assert.Equal("200", Auth.RegistrationSend(new RegistParameter { email = "wait@example.com", password = "secret12", lastName = "Петров", firstName = "Пётр" }).code);
        LoadControllers.Load(); // имена пользователя кэш берёт из базы

        var info = AuthChecksControllers.GetUserInfoByEmail(new RequestGetUserInfoByEmail { Email = "info@example.com" });
        Assert.Equal(("200", (int)uid, true), (info.Alert.code, info.UserId, info.IsEmailConfirmed));
        // Services holds applications 1 and 2 from confirmation in any order, hence Order().
        Assert.Equal([1, 2], info.Services.Order());
        Assert.False(AuthChecksControllers.GetUserInfoByEmail(new RequestGetUserInfoByEmail { Email = "wait@example.com" }).IsEmailConfirmed);
        Assert.Equal("204", AuthChecksControllers.GetUserInfoByEmail(new RequestGetUserInfoByEmail { Email = "nobody@example.com" }).Alert.code);
        Assert.Equal(("Иван", "Иванов"), (info.FirstName, info.LastName));
    }

    [Fact]
    public void GetUserServicesByAuthKey_ServicesWithLimitsAndState_BadKeyIs403()
    {
        uint uid = Registered("svc@example.com");
        string authkey = Login("svc@example.com");
        // value_a -1 on service 2 should come back inactive and locked. Service 1 stays active,
        // with limits of 60 per minute and 10000 per day.
        Sql($"UPDATE lib_905 SET value_a = -1 WHERE lib_a = 902 AND id_a = {uid} AND id_b = 2");
        LoadControllers.Load();

        var response = AuthChecksControllers.GetUserServicesByAuthKey(new RequestUserServicesByAuthKey { authkey = authkey });
        Assert.Equal("200", response.alert.code);
        Assert.Equal(
            [(1, 60u, 10000u, true, false), (2, 30u, 1000u, false, true)],
            response.result.OrderBy(s => s.service_id).Select(s => (s.service_id, s.minute_limit, s.day_limit, s.isActive, s.isLocked)));

        var bad = AuthChecksControllers.GetUserServicesByAuthKey(new RequestUserServicesByAuthKey { authkey = "nope" });
        // A bad authkey gives the shared BadAuthKey alert and a null result, not an empty list.
        Assert.Same(AlertTemplates.BadAuthKey, bad.alert);
        Assert.Null(bad.result);
    }
}

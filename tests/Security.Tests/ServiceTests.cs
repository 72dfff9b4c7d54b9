/*
 * Drives the billing service through its static controllers and checks the responses, the rows
 * left in the MySQL test tables and the in-memory Access caches. Each test starts from the empty
 * schema and freshly loaded cache that TestBase prepares. Users are built through the same entry
 * points a client uses: guest creation, registration with a mailed code, and login. Small helpers
 * resolve an auth key to its cached user and render that user's services as a sorted comma-joined
 * string, from the cache or from the database, so the two views compare directly. Later tests
 * cover the periodic actualizer jobs, HTTP dispatch and a live server started from Main.
 */
using System.Text.Json;
using CachedBilling.Data;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;
using GARDELIANeedStuff.Requests.Billing.Guest;
using GARDELIANeedStuff.Requests.Billing.User;
using ValnoVo;
using ValnoVo.Application.Api;
using Xunit;

namespace Security.Tests;

public class ServiceTests : TestBase
{
    /// <summary>Гость сервиса через GuestControllers.Create, возвращает его ключ авторизации</summary>
    private static string Guest()
    {
        // Asserting 200 here makes any test that needs a guest fail at setup instead of later with
        // an unusable key.
        var created = GuestControllers.Create(new RequestCreate { Application = "1" }, Phone);
        Assert.Equal("200", created.Alert.code);
        return created.Authkey;
    }

    /// <summary>
    /// Follows three cache maps in turn: auth key to device entry, that entry's user id, then the
    /// user object, so it is only used with keys the test expects to exist.
    /// </summary>
    private static UserCore UserOf(string authkey) => Access.IdUser[Access.UserDevice[Access.AuthKey[authkey]].userid.id];

    /// <summary>
    /// Sorting makes the cached view read "1,2" whatever order the links were added in, matching
    /// the ORDER BY in DbServices.
    /// </summary>
    private static string Services(UserCore user) => string.Join(",", user.linksUserService.Select(i => Access.UserService[(int)i].application).OrderBy(a => a));

    /// <summary>
    /// GROUP_CONCAT gives NULL for a user with no rows, and Sql turns that into an empty string,
    /// which is why a user without services compares equal to "".
    /// </summary>
    private static string DbServices(uint userId) => Sql($"SELECT GROUP_CONCAT(id_b ORDER BY id_b) FROM lib_905 WHERE lib_a = 902 AND id_a = {userId}");

    /// <summary>Вставка строки, возвращает её id</summary>
    private static int Insert(string sql) => int.Parse(Sql(sql + "; SELECT LAST_INSERT_ID()"));

    [Fact]
    public void GuestCreate_WritesGuestWithServices_KeyPassesAuthCheck()
    {
        // An unknown application must be refused before anything is written, so the user table is
        // checked to still be empty.
        var unknown = GuestControllers.Create(new RequestCreate { Application = "99" }, Phone);
        Assert.Equal("400", unknown.Alert.code);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM lib_902"));

        string key = Guest();
        UserCore guest = UserOf(key);

        // A new guest is stored with value_a -1 and gets service rows for both applications 1 and
        // 2, though the request named only application 1.
        Assert.Equal("-1", Sql($"SELECT value_a FROM lib_902 WHERE id = {guest.userid.id}"));
        Assert.Equal("1,2", DbServices(guest.userid.id));
        Assert.True(guest.IsGuest);
        Assert.Equal("1,2", Services(guest));
        // The returned key is the code stored in lib_146 for this user, and AuthCheck accepts it.
        Assert.Equal(key, Sql($"SELECT code FROM lib_146 WHERE id_a = {guest.userid.id}"));
        Assert.Equal("200", AuthChecksControllers.AuthCheck(key).code);
    }

    [Fact]
    public void RegisterUserFromGuest_ThenConfirmEmail_GivesServiceBack()
    {
        string key = Guest();
        UserCore user = UserOf(key);
        uint id = user.userid.id;

        // The UserCore read before this call is asserted on afterwards, so registration converts
        // the guest in place under the same id and object rather than creating a new user.
        var reg = GuestControllers.RegisterUserFromGuest(new RequestRegisterUserFromGuest
        {
            Application = "1", Authkey = key, Email = "guest@example.com", Password = "secret12", LastName = "Сидоров", FirstName = "Пётр"
        });

        Assert.Equal("200", reg.Alert.code);
        // The code from the mailed link must equal the stored verificationKey, which is what
        // ConfirmEmail checks later.
        string code = MailedCode("guest@example.com");
        Assert.Equal(code, Sql($"SELECT value FROM lib_902_varchar WHERE master_id = {id} AND field = 'verificationKey'"));
        Assert.Equal("guest@example.com", Sql($"SELECT value FROM lib_902_varchar WHERE master_id = {id} AND field = 'email'"));
        Assert.Equal("1", Sql($"SELECT value_a FROM lib_902 WHERE id = {id}"));
        // Until the email is confirmed the user has no services in either the database or the
        // cache; confirming with service 1 brings back the same 1,2 pair the guest had.
        Assert.Equal("", DbServices(id));
        Assert.False(user.IsGuest);
        Assert.Equal(("Сидоров", "Пётр"), (user.lastName, user.firstName));
        Assert.Empty(user.linksUserService);
        // Assert.Same proves the email map holds the very object reached through the auth key, not
        // a copy.
        Assert.Same(user, Access.LogUser["guest@example.com"]);

        var confirmed = Auth.ConfirmEmail(new ConfirmParameter { email = "guest@example.com", code = code, service = "1" });

        Assert.Equal("200", confirmed.code);
        Assert.Equal("1,2", DbServices(id));
        Assert.Equal("1,2", Services(user));
        Assert.True(user.IsEmailConfirmed);
    }

    [Fact]
    public void RegisterUserFromGuest_Refusals()
    {
        string guestKey = Guest();
        RegisterConfirmed("taken@example.com");
        string userKey = Login("taken@example.com");
        // Every request is valid except for the key or email under test, so each refusal comes
        // from that one field.
        RequestRegisterUserFromGuest Request(string authkey, string email) => new RequestRegisterUserFromGuest
        {
            Application = "1", Authkey = authkey, Email = email, Password = "secret12", LastName = "Сидоров", FirstName = "Пётр"
        };

        var badKey = GuestControllers.RegisterUserFromGuest(Request("no-such-key", "new@example.com")).Alert;
        var taken = GuestControllers.RegisterUserFromGuest(Request(guestKey, "taken@example.com")).Alert;
        var notGuest = GuestControllers.RegisterUserFromGuest(Request(userKey, "new@example.com")).Alert;

        Assert.Equal(("400", "Неверный authkey."), (badKey.code, badKey.message));
        Assert.Equal(("403", "Пользователь с указанным адресом уже зарегистрирован."), (taken.code, taken.message));
        Assert.Equal(("403", "Запрошенный пользователь не является гостем"), (notGuest.code, notGuest.message));
        // A refused call must have no side effects: no mail to the new address, and the guest
        // stays a guest with value_a still -1.
        Assert.DoesNotContain(Smtp.ReceivedEmail, m => m.ToAddresses[0].Address == "new@example.com");
        Assert.True(UserOf(guestKey).IsGuest);
        Assert.Equal("-1", Sql($"SELECT value_a FROM lib_902 WHERE id = {UserOf(guestKey).userid.id}"));
    }

    [Fact]
    public void AddServiceByAuthkey_WritesServiceRowAndPadlock()
    {
        RegisterConfirmed("user@example.com");
        string key = Login("user@example.com");
        UserCore user = UserOf(key);

        // The user already holds services 1 and 2 from registration, so adding 3 should give
        // "1,2,3" in both views.
        var response = UserControllers.AddServiceByAuthkey(new RequestAddServiceByAuthkey { Authkey = key, Service = 3 });

        Assert.Equal("200", response.Alert.code);
        Assert.Equal("1,2,3", DbServices(user.userid.id));
        Assert.Equal("1,2,3", Services(user));
        // Only one lib_905 row has id_b 3, so the cached padlock must carry that row's id, belong
        // to this user and have status 1.
        Padlock padlock = user.linksUserService.Select(i => Access.UserService[(int)i]).Single(p => p.application == "3");
        Assert.Equal(int.Parse(Sql("SELECT id FROM lib_905 WHERE id_b = 3")), padlock.id);
        Assert.Equal(user.userid.id, padlock.userid.id);
        Assert.Equal(1, padlock.status);
    }

    [Fact]
    public void AddServiceByAuthkey_Refusals()
    {
        RegisterConfirmed("user@example.com");
        string key = Login("user@example.com");

        var connected = UserControllers.AddServiceByAuthkey(new RequestAddServiceByAuthkey { Authkey = key, Service = 1 }).Alert;
        var badKey = UserControllers.AddServiceByAuthkey(new RequestAddServiceByAuthkey { Authkey = "no-such-key", Service = 3 }).Alert;

        Assert.Equal(("400", "Пользователю уже подключен данный сервис"), (connected.code, connected.message));
        Assert.Equal(("400", "Пользователь с таким authkey не найден"), (badKey.code, badKey.message));
        // Both refusals write nothing: the count stays at the two rows created by the
        // registration.
        Assert.Equal("2", Sql("SELECT COUNT(*) FROM lib_905"));
    }

    [Fact]
    public void About_GivesVersion()
    {
        Assert.Equal("Current billing version is " + Consts.Version, InfoControllers.About());
    }

    [Fact]
    public void GetMD5_OfKnownValue()
    {
        // md5("secret12") = 8b2fee48cd255fddee9a662b55da4fd4; (md5 + sha1 этой строки)[8..72], посчитано md5sum/sha1sum
        Assert.Equal("c5c50998764a375387adda37957342bace20136080e770672cb2c36aed699d54", UtilsControllers.GetMD5("secret12"));
    }

    [Fact]
    public void CreatePasswordAndPASS_UseTheirAlphabets()
    {
        // 3000 characters make it all but certain that every symbol appears, so the distinct
        // characters, sorted by code point, reproduce the full alphabet; both alphabets leave out
        // the letter O, and CreatePASS also drops 0 and all lowercase letters.
        string password = UtilsControllers.CreatePassword(3000);
        string pass = UtilsControllers.CreatePASS(3000);

        Assert.Equal(3000, password.Length);
        Assert.Equal(3000, pass.Length);
        Assert.Equal("0123456789ABCDEFGHIJKLMNPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", new string(password.Distinct().Order().ToArray()));
        Assert.Equal("123456789ABCDEFGHIJKLMNPQRSTUVWXYZ", new string(pass.Distinct().Order().ToArray()));
    }

    [Fact]
    public void UpgradeDateKey_WritesDeactivationDateAndStatus()
    {
        // Three service rows cover three cases: a stop date already past, a stop date in the
        // future, and no date_stop at all, only a last_request date.
        int past = Insert("INSERT INTO lib_905 (lib_a, id_a, id_b, value_a) VALUES (902, 1, 1, 1)");
        int future = Insert("INSERT INTO lib_905 (lib_a, id_a, id_b, value_a) VALUES (902, 1, 2, 1)");
        int open = Insert("INSERT INTO lib_905 (lib_a, id_a, id_b, value_a) VALUES (902, 1, 3, 1)");
        Sql($"INSERT INTO lib_905_date (master_id, field, value) VALUES ({past}, 'date_stop', '2020-03-04 10:00:00'), " +
            $"({future}, 'date_stop', '2099-05-06 10:00:00'), ({open}, 'last_request', '2020-03-04 10:00:00')");

        // Clearing the pools first closes idle pooled connections, so the process list counts only
        // connections actually held open; equal counts around two runs show UpgradeDateKey leaves
        // none behind.
        string Connections() { MySqlConnector.MySqlConnection.ClearAllPools(); return Sql("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE DB = DATABASE()"); }
        string before = Connections();
        ActualizersControllers.UpgradeDateKey();
        ActualizersControllers.UpgradeDateKey();
        Assert.Equal(before, Connections());

        // IFNULL shows a missing deactivation date as "-"; the expected strings keep only the date
        // part of the stop time.
        string State(int id) => Sql($"SELECT CONCAT(value_a, ' ', IFNULL(date_deactivation, '-')) FROM lib_905 WHERE id = {id}");
        // Only the past stop date flips value_a to -1; the future stop date is copied into
        // date_deactivation but the row stays 1, and the row without date_stop is left untouched.
        Assert.Equal("-1 2020-03-04", State(past));
        Assert.Equal("1 2099-05-06", State(future));
        Assert.Equal("1 -", State(open));
    }

    [Fact]
    public void RecordRights_WritesCountersAndDeactivatesExpiredKeys()
    {
        // Rows are inserted directly and Load then reads them into the cache, which is what makes
        // them reachable through Access.Key.
        int user = Insert("INSERT INTO lib_902 (level, flag) VALUES (951, 0)");
        // Three keys for three cases: KEY-USED is used twice while valid, KEY-OLD is used once and
        // then expires, KEY-IDLE expires without ever being used.
        int used = Insert($"INSERT INTO lib_905 (level, code, lib_a, id_a, lib_b, id_b, value_a) VALUES (9115, 'KEY-USED', 902, {user}, 99, 1, 1)");
        int expired = Insert($"INSERT INTO lib_905 (level, code, lib_a, id_a, lib_b, id_b, value_a) VALUES (9115, 'KEY-OLD', 902, {user}, 99, 2, 1)");
        int idle = Insert($"INSERT INTO lib_905 (level, code, lib_a, id_a, lib_b, id_b, value_a) VALUES (9115, 'KEY-IDLE', 902, {user}, 99, 3, 1)");
        LoadControllers.Load();
        Access.UserService[(int)Access.Key["KEY-IDLE"]].date_stop = DateTime.Now.AddMinutes(-1); // истёк без запросов
        Assert.Equal("200", AuthChecksControllers.CheckRights(new Permit { key = "KEY-OLD", application = "2" }).code);
        Access.UserService[(int)Access.Key["KEY-OLD"]].date_stop = DateTime.Now.AddMinutes(-1); // срок истёк после запроса
        Assert.Equal("200", AuthChecksControllers.CheckRights(new Permit { key = "KEY-USED", application = "1" }).code);
        Assert.Equal("200", AuthChecksControllers.CheckRights(new Permit { key = "KEY-USED", application = "1" }).code);
        Padlock usedLock = Access.UserService[(int)Access.Key["KEY-USED"]];

        // RecordRights must write the two requests of KEY-USED into the total and day counters,
        // store its cached last_request to the second, and reset actual_request to 0.
        var rm = ActualizersControllers.RecordRights();

        Assert.Equal(0, rm.totalerror);
        Assert.Equal("2", Sql($"SELECT value FROM lib_905_double WHERE master_id = {used} AND field = 'total_request'"));
        Assert.Equal("2", Sql($"SELECT value FROM lib_905_double WHERE master_id = {used} AND field = 'day_request'"));
        Assert.Equal(usedLock.last_request.ToString("yyyy-MM-dd HH:mm:ss"),
            Sql($"SELECT DATE_FORMAT(value, '%Y-%m-%d %H:%i:%s') FROM lib_905_date WHERE master_id = {used} AND field = 'last_request'"));
        Assert.Equal(0u, usedLock.actual_request);
        // Both expired keys get value_a 0 in the database whether or not they were used, and the
        // cached status of KEY-OLD drops to 0 as well.
        Assert.Equal("0", Sql($"SELECT value_a FROM lib_905 WHERE id = {expired}"));
        Assert.Equal("0", Sql($"SELECT value_a FROM lib_905 WHERE id = {idle}"));
        Assert.Equal(0, Access.UserService[(int)Access.Key["KEY-OLD"]].status);
    }

    [Fact]
    public void RemoveExpiredGuests_RemovesOldGuestKeepsActive()
    {
        string oldKey = Guest();
        string activeKey = Guest();
        UserCore old = UserOf(oldKey);
        uint oldId = old.userid.id, activeId = UserOf(activeKey).userid.id;
        // Moving every service and device last_request of one guest 31 days back makes only that
        // guest old enough to remove, while the other keeps the fresh times from creation.
        DateTime longAgo = DateTime.Now.AddDays(-31);
        foreach (uint i in old.linksUserService) Access.UserService[(int)i].last_request = longAgo;
        foreach (uint i in old.linksUserDevice) Access.UserDevice[i].last_request = longAgo;

        ActualizersControllers.RemoveExpiredGuests();

        // Removal must reach every place the guest lives: key rows in lib_146, service rows in
        // lib_905, the user row and both cache maps.
        foreach (string lib in new[] { "lib_146", "lib_905" })
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM {lib} WHERE lib_a = 902 AND id_a = {oldId}"));
        Assert.Equal("0", Sql($"SELECT COUNT(*) FROM lib_902 WHERE id = {oldId}"));
        Assert.False(Access.IdUser.ContainsKey(oldId));
        Assert.False(Access.AuthKey.ContainsKey(oldKey));

        Assert.Equal("1", Sql($"SELECT COUNT(*) FROM lib_902 WHERE id = {activeId}"));
        // The active guest must keep its rows, cache entry and a working key, so the cleanup
        // removes no more than the old guest.
        Assert.Equal("1,2", DbServices(activeId));
        Assert.True(Access.IdUser.ContainsKey(activeId));
        Assert.Equal("200", AuthChecksControllers.AuthCheck(activeKey).code);
    }

    [Fact]
    public void Dispatch_RoutesPostToHandler_UnknownRouteIs404()
    {
        string body = "{\"regpar\": {\"email\": \"web@example.com\", \"password\": \"secret12\", \"lastName\": \"Петров\", \"firstName\": \"Пётр\"}}";

        var (status, json) = Program.Dispatch("POST", "/Auth/RegistrationSend", body);

        Assert.Equal(200, status);
        Assert.Equal("200", JsonDocument.Parse(json).RootElement.GetProperty("code").GetString());
        Assert.True(Access.LogUser.ContainsKey("web@example.com"));
        // The mailed code is six characters from 1-9 and A-Z, the same alphabet CreatePASS uses.
        Assert.Matches("code=[A-Z1-9]{6}", LastMail("web@example.com"));
        // Both an unknown method on a known controller and a known route called with GET give 404.
        Assert.Equal(404, Program.Dispatch("POST", "/Auth/NoSuchMethod", body).status);
        Assert.Equal(404, Program.Dispatch("GET", "/Auth/RegistrationSend", body).status);
    }

    [Fact]
    public void Main_ClientGoneBeforeTheAnswer_ServerGoesOn()
    {
        // Main runs on a background thread so the test can go on and the thread does not keep the
        // process alive.
        new Thread(() => Program.Main([Path.Combine(AppContext.BaseDirectory, "appsettings.test.json")])) { IsBackground = true }.Start();
        var prefix = new Uri(Configuration.Prefix);
        using var http = new HttpClient { BaseAddress = prefix };
        string About()
        {
            // Retries while the listener starts, 200 ms apart; once i reaches 50 the filter no
            // longer matches and the exception reaches the test.
            for (int i = 0; ; i++)
                try { return http.PostAsync("InfoControllers/About", new StringContent("{}")).Result.Content.ReadAsStringAsync().Result; }
                catch when (i < 50) { Thread.Sleep(200); }
        }
        Assert.Contains(Consts.Version, About());
        // Restores the netDumbster port so later tests still receive their mail.
        Configuration.SmtpPort = Smtp.Configuration.Port; // Main прочёл настройки заново

        // A raw socket asks for a 500000-character password so the answer takes a while, then
        // closes with linger 0, which resets the connection instead of shutting it down
        // gracefully.
        using (var client = new System.Net.Sockets.TcpClient(prefix.Host, prefix.Port))
        {
            string body = "{\"length\": 500000}";
            client.GetStream().Write(System.Text.Encoding.ASCII.GetBytes(
                $"POST /UtilsControllers/CreatePassword HTTP/1.1\r\nHost: {prefix.Authority}\r\nContent-Length: {body.Length}\r\n\r\n{body}"));
            Thread.Sleep(100);
            client.LingerState = new System.Net.Sockets.LingerOption(true, 0); // сброс соединения, пока ответ готовится
        }

        // The server must still answer afterwards, showing a client that leaves mid-request does
        // not stop it.
        Assert.Contains(Consts.Version, About());
    }

    [Fact]
    public void UserTreeNode_BuildsAgainAfterNewChildren()
    {
        var root = new ValnoVo.AdmissionTools.Entities.UserTreeNode(true);
        root.AddChildren([new GARDELIANeedStuff.Models.FieldsBel { id = 1, parent_id = "0" }, new GARDELIANeedStuff.Models.FieldsBel { id = 2, parent_id = "1" }]);
        // Build runs, more children are added and Build runs again; node 1 must then list both 2
        // and 3, so the second Build takes in the child added after the first.
        root.Build();
        root.AddChildren([new GARDELIANeedStuff.Models.FieldsBel { id = 3, parent_id = "1" }]);
        root.Build();

        Assert.Equal([2, 3], root.GetAllChildrenKeys(1).Order());
    }
}

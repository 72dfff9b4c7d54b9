/*
 * Runs the registration, confirmation, sign-in, exit, recovery and child-user flows of Auth end to
 * end. After each step it checks both the database rows and the Access cache. Codes and links are
 * taken from the captured mails through MailedCode, MailedLink and LastMail, so each step uses
 * exactly what the user received. Several tests call LoadControllers.Load mid-test to show that
 * users, keys, passwords and gateway locks survive a cache rebuilt from the database.
 */
using CachedBilling.Data;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;
using ValnoVo;
using ValnoVo.Application.Api;
using Xunit;

namespace Security.Tests;

public class AuthFlowTests : TestBase
{
    private const string Email = "anna@example.com";

    [Fact]
    public void RegisterConfirmLogin_EndToEnd()
    {
        var reg = Auth.RegistrationSend(new RegistParameter { email = "anna@example.com", password = "secret12", lastName = "Петрова", firstName = "Анна" });
        Assert.Equal("200", reg.code);
        string code = MailedCode("anna@example.com");
        // The mailed code must equal the verificationKey attribute stored for the user.
        Assert.Equal(code, Sql("SELECT value FROM lib_902_varchar WHERE field = 'verificationKey'"));

        Assert.Equal("200", Auth.ConfirmEmail(new ConfirmParameter { email = "anna@example.com", code = code }).code);
        var key = Auth.Authorization(new AuthParameter { email = "anna@example.com", password = "secret12" }, Phone);

        Assert.Equal("Авторизация выполнена успешно", key.alert.message);
        Assert.Equal("200", AuthChecksControllers.AuthCheck(key.authkey).code);
        // The issued key is stored as the code of the device row.
        Assert.Equal(key.authkey, Sql("SELECT code FROM lib_146"));
    }

    /// <summary>
    /// Reads one attribute value of a row by master_id and field name.
    /// </summary>
    private static string Attr(string table, object id, string field) =>
        Sql($"SELECT value FROM {table} WHERE master_id = {id} AND field = '{field}'");

    /// <summary>
    /// Registers with fixed first and middle names; parameters left at null are sent as null.
    /// </summary>
    private static Alert Register(string email, string service = null, string roleCode = null, string password = "secret12", string lastName = "Петрова") =>
        Auth.RegistrationSend(new RegistParameter { email = email, password = password, service = service, roleCode = roleCode, lastName = lastName, firstName = "Анна", middleName = "Сергеевна" });

    [Fact]
    public void RegistrationSend_WritesUserMailsCodeAndFillsCache()
    {
        Assert.Equal("200", Register(Email).code);

        string id = Sql("SELECT id FROM lib_902");
        // A fresh user row starts with flag 1; the ConfirmEmail test below expects it to become 0
        // after confirmation.
        Assert.Equal("1|951|1|14", Sql($"SELECT CONCAT_WS('|', flag, level, parent_id, sort) FROM lib_902 WHERE id = {id}"));
        Assert.Equal(Email, Attr("lib_902_varchar", id, "email"));
        // The password is stored as GetMD5 of the plain text, so the tests compare against that
        // same call.
        Assert.Equal(UtilsControllers.GetMD5("secret12"), Attr("lib_902_varchar", id, "pass"));
        // Name fields read in insert order give last, first and middle name, and the names row
        // joins them with spaces.
        Assert.Equal("Петрова|Анна|Сергеевна", Sql($"SELECT GROUP_CONCAT(value ORDER BY id SEPARATOR '|') FROM lib_902_varchar WHERE master_id = {id} AND field LIKE '%Name'"));
        Assert.Equal("Петрова Анна Сергеевна", Sql($"SELECT text FROM lib_902_names WHERE master_id = {id}"));
        Assert.NotEqual("", Attr("lib_902_date", id, "date_registration"));
        // Without a service, registration links no role, so lib_920 stays empty.
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM lib_920"));

        string code = MailedCode(Email);
        Assert.Equal(code, Attr("lib_902_varchar", id, "verificationKey"));
        Assert.Contains("secret12", LastMail(Email));
        // The registration mail carries the plain password and a confirm link built on the default
        // service's LinkBase.
        Assert.Contains("http://localhost:8081/confirm?", LastMail(Email));

        var user = Access.LogUser[Email];
        // Status 10 and the mailed code stay in the cache until confirmation, and the same object
        // is held in LogUser, IdUser and User.
        Assert.Equal((10, code, uint.Parse(id)), (user.status, user.code, user.userid.id));
        Assert.Same(user, Access.IdUser[user.userid.id]);
        Assert.Contains(user, Access.User);
    }

    [Fact]
    public void RegistrationSend_ServiceWithRoles_CreatesRoleOrLinksTheGivenOne()
    {
        // Registering for service 3 creates a role row named after the user and links user to role
        // in lib_920, and the confirm link uses that service's base.
        Assert.Equal("200", Register(Email, "3").code);
        string user = Sql("SELECT id FROM lib_902");
        string role = Sql("SELECT id FROM lib_909 WHERE level = 9120");
        Assert.Equal("Петрова Анна Сергеевна", Sql($"SELECT text FROM lib_909_names WHERE master_id = {role}"));
        Assert.Equal("1", Attr("lib_909_boolean", role, "in_system"));
        Assert.Equal($"9112|902|{user}|909|{role}", Sql("SELECT CONCAT_WS('|', level, lib_a, id_a, lib_b, id_b) FROM lib_920"));
        Assert.Contains("http://localhost:8080/analytics/confirm?", LastMail(Email));

        // When roleCode names an existing role, that role is linked and no new one is made, so
        // lib_909 ends with two rows.
        string given = Sql("INSERT INTO lib_909 (level, code) VALUES (9120, 'TEAM'); SELECT LAST_INSERT_ID()");
        Assert.Equal("200", Register("boris@example.com", "3", "TEAM").code);
        string boris = Sql("SELECT id FROM lib_902 ORDER BY id DESC LIMIT 1");
        Assert.Equal("2", Sql("SELECT COUNT(*) FROM lib_909"));
        Assert.Equal(given, Sql($"SELECT id_b FROM lib_920 WHERE id_a = {boris}"));

        // An unknown roleCode answers 404 and leaves no cache entry for the address.
        Assert.Equal("404", Register("vera@example.com", "3", "NOPE").code);
        Assert.False(Access.LogUser.ContainsKey("vera@example.com"));
    }

    [Fact]
    public void RegistrationSend_RefusesBadInputAndKnownAddress()
    {
        // Empty e-mail, a five-character password and a blank last name are refused before any row
        // or mail is written.
        Assert.Equal("400", Register("").code);
        Assert.Equal("411", Register(Email, password: "12345").code);
        Assert.Equal("Укажите фамилию", Register(Email, lastName: " ").title);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM lib_902"));
        Assert.Empty(Smtp.ReceivedEmail);

        // An address that is already registered is refused with Forbidden, and no second row is
        // added.
        RegisterConfirmed(Email);
        var known = Register(Email);
        Assert.Equal(("Forbidden", "Адрес уже зарегистрирован"), (known.code, known.title));
        Assert.Equal("1", Sql("SELECT COUNT(*) FROM lib_902"));
    }

    [Fact]
    public void ConfirmEmail_AddsServiceWithConnectedOnes_WrongCodeRefused()
    {
        Assert.Equal("200", Register(Email).code);
        var user = Access.LogUser[Email];

        // A wrong code writes no service rows and leaves the cached status at 10.
        Assert.Equal("Forbidden", Auth.ConfirmEmail(new ConfirmParameter { email = Email, code = "WRONG1" }).code);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM lib_905"));
        Assert.Equal(10, user.status);

        string code = MailedCode(Email);
        // Clears the mailbox so the single mail counted below is the confirmation notice.
        Smtp.ClearReceivedEmail();
        Assert.Equal("200", Auth.ConfirmEmail(new ConfirmParameter { email = Email, code = code }).code);

        // Confirming without a service gives rows for applications 1 and 2, each with value_a 1,
        // ordered by id_b.
        Assert.Equal($"9115|902|{user.userid.id}|99|1|1,9115|902|{user.userid.id}|99|2|1",
            Sql("SELECT GROUP_CONCAT(CONCAT_WS('|', level, lib_a, id_a, lib_b, id_b, value_a) ORDER BY id_b) FROM lib_905"));
        Assert.Equal($"902|10|902|{user.userid.id}", Sql("SELECT CONCAT_WS('|', lib_a, id_a, lib_b, id_b) FROM lib_101"));
        Assert.Equal("0", Sql("SELECT flag FROM lib_902"));
        // The verification code row is deleted and the cached code emptied, which is why reusing
        // the code at the end is refused.
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM lib_902_varchar WHERE field = 'verificationKey'"));

        // linksUserService holds indexes into Access.UserService; the limits 60 and 30 come with
        // applications 1 and 2.
        var padlocks = user.linksUserService.Select(i => Access.UserService[(int)i]).ToList();
        Assert.Equal(new[] { "1", "2" }, padlocks.Select(p => p.application));
        Assert.Equal(new uint[] { 60, 30 }, padlocks.Select(p => p.minute_limit));
        Assert.All(padlocks, p => Assert.Equal((user.userid.id, 1), (p.userid.id, p.status)));
        Assert.Equal((0, "", true, false), (user.status, user.code, user.IsEmailConfirmed, user.IsServicePending));

        Assert.Single(Smtp.ReceivedEmail);
        Assert.Contains("подтверждён, сервис office подключен", LastMail(Email));
        Assert.Equal("Forbidden", Auth.ConfirmEmail(new ConfirmParameter { email = Email, code = code }).code);
    }

    [Fact]
    public void CreateNewConfirmEmail_MailsAndStoresNewCode_ConfirmedAddressRefused()
    {
        Assert.Equal("200", Register(Email).code);
        string old = MailedCode(Email);

        // A new code replaces the old one in both database and cache, so only one verificationKey
        // value remains and the old code is refused.
        Assert.Equal("200", Auth.CreateNewConfirmEmail(Email, "1").code);
        string code = MailedCode(Email);
        Assert.NotEqual(old, code);
        Assert.Equal(code, Sql("SELECT GROUP_CONCAT(value) FROM lib_902_varchar WHERE field = 'verificationKey'"));
        Assert.Equal(code, Access.LogUser[Email].code);

        Assert.Equal("Forbidden", Auth.ConfirmEmail(new ConfirmParameter { email = Email, code = old }).code);
        Assert.Equal("200", Auth.ConfirmEmail(new ConfirmParameter { email = Email, code = code }).code);
        // A confirmed address gets Unauthorized and an unknown one gets Forbidden.
        Assert.Equal("Unauthorized", Auth.CreateNewConfirmEmail(Email, "1").code);
        Assert.Equal("Forbidden", Auth.CreateNewConfirmEmail("nobody@example.com", "1").code);
    }

    [Fact]
    public void Authorization_KeyPerDevice_SameDeviceRenewsKey_WrongPasswordRefused()
    {
        RegisterConfirmed(Email);
        string first = Login(Email);
        string user = Sql("SELECT id FROM lib_902");
        string device = Sql("SELECT id FROM lib_146");
        // The first login creates a device row with the key as its code, and stores the same key
        // as the authkey attribute of service 1.
        Assert.Equal($"{first}|902|{user}", Sql("SELECT CONCAT_WS('|', code, lib_a, id_a) FROM lib_146"));
        Assert.Equal("phone-1", Attr("lib_146_varchar", device, "device_id"));
        Assert.Equal(first, Sql("SELECT v.value FROM lib_905_varchar v JOIN lib_905 s ON s.id = v.master_id WHERE v.field = 'authkey' AND s.id_b = 1"));

        // A second login from the same device replaces the key in the row and in the cache, so the
        // first key stops passing.
        string second = Login(Email);
        Assert.NotEqual(first, second);
        Assert.False(Access.AuthKey.ContainsKey(first));
        Assert.Equal(second, Sql("SELECT code FROM lib_146"));
        Assert.NotEqual("200", AuthChecksControllers.AuthCheck(first).code);

        // A different device_id creates a second device row, and the keys of both devices pass.
        string laptop = Login(Email, device: new ValnoVo.AdmissionTools.Device { device_id = "laptop", device_model = "L", browser = "firefox", ip_address = "10.0.0.2" });
        Assert.Equal("2", Sql("SELECT COUNT(*) FROM lib_146"));
        Assert.Equal("200", AuthChecksControllers.AuthCheck(second).code);
        Assert.Equal("200", AuthChecksControllers.AuthCheck(laptop).code);

        // Wrong password and unknown address both give 403 with an empty key and create no device
        // row.
        foreach (var (email, password) in new[] { (Email, "wrong-pass"), ("nobody@example.com", "secret12") })
        {
            var refused = Auth.Authorization(new AuthParameter { email = email, password = password }, Phone);
            Assert.Equal(("403", ""), (refused.alert.code, refused.authkey));
        }
        Assert.Equal("2", Sql("SELECT COUNT(*) FROM lib_146"));
    }

    [Fact]
    public void Authorization_WithoutService_AsksToConfirmIt_ConfirmingGivesIt()
    {
        RegisterConfirmed(Email);
        var user = Access.LogUser[Email];

        // Signing in for a service the user lacks returns 200 with a request message and no key,
        // and creates no device.
        var asked = Auth.Authorization(new AuthParameter { email = Email, password = "secret12", service = "3" }, Phone);
        Assert.Equal("200", asked.alert.code);
        Assert.Contains("Заявка на подключение сервиса", asked.alert.message);
        Assert.Null(asked.authkey);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM lib_146"));

        string code = MailedCode(Email);
        Assert.Contains("сервиса analytics", LastMail(Email));
        // The request sets IsServicePending, mails a new code and links the user to a role row.
        Assert.Equal((true, code), (user.IsServicePending, user.code));
        Assert.Equal(code, Sql("SELECT value FROM lib_902_varchar WHERE field = 'verificationKey'"));
        Assert.Equal("909", Sql($"SELECT lib_b FROM lib_920 WHERE id_a = {user.userid.id}"));

        // Confirming with service 3 adds that service row and clears the pending flag, after which
        // a login for service 3 passes.
        Assert.Equal("200", Auth.ConfirmEmail(new ConfirmParameter { email = Email, code = code, service = "3" }).code);
        Assert.Equal("1", Sql("SELECT COUNT(*) FROM lib_905 WHERE id_b = 3"));
        Assert.False(user.IsServicePending);
        Assert.Equal("200", AuthChecksControllers.AuthCheck(Login(Email, service: "3")).code);
    }

    [Fact]
    public void AuthExit_KeyNoLongerPasses()
    {
        RegisterConfirmed(Email);
        string key = Login(Email);

        // Exit changes the stored device code and drops the key, so a second exit gets 403.
        Assert.Equal("200", Auth.AuthExit(key).code);
        Assert.Equal("Forbidden", AuthChecksControllers.AuthCheck(key).code);
        Assert.Equal("777", Sql("SELECT code FROM lib_146"));
        Assert.Equal("403", Auth.AuthExit(key).code);

        // After a reload the key still fails and AuthKey holds nothing.
        LoadControllers.Load();
        Assert.Equal("Forbidden", AuthChecksControllers.AuthCheck(key).code);
        Assert.Empty(Access.AuthKey);
    }

    [Fact]
    public void RecoveryThenResetPassword_ChangesPassword()
    {
        const string plus = "anna+work@example.com";
        Assert.Equal("200", Register(plus).code);
        // The '+' address goes through confirm and reset with values taken from the mailed links,
        // so the escaped e-mail must come back intact.
        var confirm = MailedLink(plus);
        Assert.Equal("200", Auth.ConfirmEmail(new ConfirmParameter { email = confirm["email"], code = confirm["code"], service = confirm["service"] }).code);
        Assert.Equal("200", Auth.Recovery(plus, "1").code);
        var recovery = MailedLink(plus);
        Assert.Equal("200", Auth.ResetPassword(recovery["email"], recovery["service"], recovery["code"], "newpass7").code);
        RegisterConfirmed(Email);

        Assert.Equal("200", Auth.Recovery(Email, "1").code);
        string code = MailedCode(Email);
        Assert.Contains("http://localhost:8081/recovery?", LastMail(Email));
        // The recovery code is kept as the recoveryCode attribute of the user.
        Assert.Equal(code, Sql($"SELECT value FROM lib_902_varchar WHERE field = 'recoveryCode' AND master_id = {Access.LogUser[Email].userid.id}"));

        Assert.Equal("200", Auth.ResetPassword(Email, "1", code, "newpass7").code);
        Assert.Contains("Новый пароль: newpass7", LastMail(Email));
        Assert.Equal(UtilsControllers.GetMD5("newpass7"), Sql("SELECT value FROM lib_902_varchar WHERE field = 'pass'"));
        // The old password is refused, and the new one works both before and after a cache reload.
        Assert.Equal("403", Auth.Authorization(new AuthParameter { email = Email, password = "secret12" }, Phone).alert.code);
        Login(Email, "newpass7");

        LoadControllers.Load();
        Login(Email, "newpass7");
    }

    [Fact]
    public void RecoveryAndResetPassword_RefuseBadCodesPasswordsAndAddresses()
    {
        // Recovery answers 403 for an unknown address and 401 before the address is confirmed.
        Assert.Equal("403", Auth.Recovery("nobody@example.com", "1").code);
        Assert.Equal("200", Register(Email).code);
        Assert.Equal("401", Auth.Recovery(Email, "1").code);
        Assert.Equal("200", Auth.ConfirmEmail(new ConfirmParameter { email = Email, code = MailedCode(Email) }).code);

        Assert.Equal("200", Auth.Recovery(Email, "1").code);
        string code = MailedCode(Email);
        // Wrong and empty codes give 403. A short password gives Length Required and leaves the
        // code usable. After a successful reset the same code is refused.
        Assert.Equal("403", Auth.ResetPassword(Email, "1", "WRONGCODE", "newpass7").code);
        Assert.Equal("403", Auth.ResetPassword(Email, "1", "", "newpass7").code);
        Assert.Equal("Length Required", Auth.ResetPassword(Email, "1", code, "12345").code);
        Assert.Equal("200", Auth.ResetPassword(Email, "1", code, "newpass7").code);
        Assert.Equal("403", Auth.ResetPassword(Email, "1", code, "another9").code);

        Assert.Equal("200", Auth.Recovery(Email, "1").code);
        // recoveryDate two days back makes a fresh code time out with 408, and the password set
        // before still works.
        Sql("UPDATE lib_902_date SET value = NOW() - INTERVAL 2 DAY WHERE field = 'recoveryDate'");
        LoadControllers.Load();
        Assert.Equal("408", Auth.ResetPassword(Email, "1", MailedCode(Email), "another9").code);
        Login(Email, "newpass7");
    }

    [Fact]
    public void GenerateUserByAuthkey_CreatesChildUnderParent()
    {
        RegisterConfirmed(Email);
        string parent = Sql("SELECT id FROM lib_902");
        // The child is created with the parent's authkey, and after confirmation it holds only
        // childService 2.
        var made = Auth.GenerateUserByAuthkey(new GenerateUserByAuthkeyParameter { authkey = Login(Email), service = "1", childService = "2" });

        Assert.Equal("200", made.alert.code);
        uint id = made.data.user_id;
        // The child row sits under the parent, its e-mail and name are "902_" plus its id, and the
        // mail with that login goes to the parent's address.
        Assert.Equal($"{parent}|1|951", Sql($"SELECT CONCAT_WS('|', parent_id, flag, level) FROM lib_902 WHERE id = {id}"));
        Assert.Equal($"902_{id}", Attr("lib_902_varchar", id, "email"));
        Assert.Equal($"902_{id}", Sql($"SELECT text FROM lib_902_names WHERE master_id = {id}"));
        Assert.Equal(MailedCode(Email), Attr("lib_902_varchar", id, "verificationKey"));
        Assert.Contains($"Логин: 902_{id}", LastMail(Email));

        var child = Access.LogUser[$"902_{id}"];
        Assert.Equal((id, (byte)10), (child.userid.id, child.status));
        Assert.Same(child, Access.IdUser[id]);

        var link = MailedLink(Email);
        Auth.ConfirmEmail(new ConfirmParameter { email = link["email"], code = link["code"], service = link["service"] });
        Assert.Equal("2", Sql($"SELECT GROUP_CONCAT(id_b) FROM lib_905 WHERE lib_a = 902 AND id_a = {id}"));
    }

    [Fact]
    public void GenerateUserByAuthkey_RefusesWhatTheServiceMayNotCreate()
    {
        RegisterConfirmed(Email);
        string key = Login(Email);

        // Cases: service 1 asking for 3, service 2 asking for 2, a bad key, and an unknown child
        // service, which gives 204. None creates a user, so one row and one cached user remain.
        foreach (var (authkey, service, childService, code) in new[] {
            (key, "1", "3", "403"), (key, "2", "2", "403"), ("bad-key", "1", "2", "403"), (key, "1", "9", "204") })
        {
            var refused = Auth.GenerateUserByAuthkey(new GenerateUserByAuthkeyParameter { authkey = authkey, service = service, childService = childService });
            Assert.Equal(code, refused.alert.code);
            Assert.Null(refused.data);
        }
        Assert.Equal("1", Sql("SELECT COUNT(*) FROM lib_902"));
        Assert.Single(Access.User);
    }

    [Fact]
    public void Start_ReloadedCacheKeepsUsersKeysAndGatewayLocks()
    {
        RegisterConfirmed(Email);
        string before = Login(Email);
        // Gives service 1 a service key and a gateway lock so both can be checked after the
        // reload.
        string padlock = Sql("SELECT id FROM lib_905 WHERE lib_a = 902 AND id_b = 1");
        Sql($"UPDATE lib_905 SET code = 'svc-key-1' WHERE id = {padlock}");
        Sql($"INSERT INTO lib_905 (lib_a, id_a, lib_b, id_b, value_a, value_d) VALUES (905, {padlock}, 910, 5, 1, 2)");

        LoadControllers.Load();

        var user = Access.LogUser[Email];
        // After the reload the user is still confirmed, and the old key passes until a new login
        // from the same device replaces it.
        Assert.Equal((0, true, false), (user.status, user.IsEmailConfirmed, user.IsServicePending));
        Assert.Equal("200", AuthChecksControllers.AuthCheck(before).code);
        string key = Login(Email);
        Assert.Equal("200", AuthChecksControllers.AuthCheck(key).code);
        Assert.False(Access.AuthKey.ContainsKey(before));

        // The reloaded lock lets action 1 on gateway 5 through and refuses action 3.
        Assert.Equal("200", AuthChecksControllers.CheckRights(Gate(1)).code);
        Assert.Equal("403", AuthChecksControllers.CheckRights(Gate(3)).code);
    }

    /// <summary>
    /// Permit for the service key set above, on application 1, with one action on gateway 5.
    /// </summary>
    private static Permit Gate(int action) => new Permit
    {
        key = "svc-key-1",
        application = "1",
        gateway = new List<Gateway> { new Gateway { LibId = new LibId { lib = 910, id = 5 }, action = action } }
    };
}

/*
 * Shared fixture for the service tests. The static constructor runs once: it loads the test
 * settings, starts an in-process SMTP server, points the service's SmtpPort at it, records each
 * received message in arrival order and builds the dependency container. The instance constructor
 * runs before every test, since xUnit creates a new instance per test, and it drops all tables,
 * recreates the schema from schema.sql, reloads the cache and empties both mail lists. Parallel
 * runs are off because all tests share one database, one cache and one mailbox.
 */
using System.Text.RegularExpressions;
using MySqlConnector;
using netDumbster.smtp;
using ValnoVo.AdmissionTools;
using ValnoVo.Application.Api;
using ValnoVo.Infrastructure;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// Настройки тестов, SMTP-сервер netDumbster, чистая тестовая база (gardelia_test) и пустой кэш перед каждым тестом
/// </summary>
public abstract class TestBase
{
    protected static readonly SimpleSmtpServer Smtp;
    private static readonly List<SmtpMessage> Mails = new List<SmtpMessage>(); // в порядке получения

    static TestBase()
    {
        Configuration.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.test.json"));
        Smtp = SimpleSmtpServer.Start();
        Configuration.SmtpPort = Smtp.Configuration.Port;
        // The lock keeps this handler and the readers in LastMail and the constructor from
        // touching the list at the same time.
        Smtp.MessageReceived += (_, e) => { lock (Mails) Mails.Add(e.Message); };
        new DefaultInfrastructureModule().BuildContainer();
    }

    protected TestBase()
    {
        var tables = new List<string>();
        // CloseConnection makes disposing the reader also close the connection that Command
        // opened.
        using (var reader = Command("SHOW TABLES").ExecuteReader(System.Data.CommandBehavior.CloseConnection))
            while (reader.Read()) tables.Add(reader.GetString(0));
        // Every table is dropped and rebuilt, so no rows or ids carry over from the previous test.
        foreach (string table in tables) Sql("DROP TABLE `" + table + "`");
        Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        // The cache is reloaded after the schema is rebuilt so it matches the empty tables.
        LoadControllers.Load();
        Smtp.ClearReceivedEmail();
        lock (Mails) Mails.Clear();
    }

    /// <summary>
    /// Returns a command on a freshly opened connection; the caller owns that connection and must
    /// close it, as Sql and the constructor's reader do.
    /// </summary>
    private static MySqlCommand Command(string sql)
    {
        var conn = new MySqlConnection(Configuration.GARDELIA_MYSQL_CONNECTION_STRING);
        conn.Open();
        return new MySqlCommand(sql, conn);
    }

    /// <summary>Первое значение запроса к тестовой базе (строкой)</summary>
    protected static string Sql(string sql)
    {
        using var cmd = Command(sql);
        // Disposing a command does not close its connection, so the connection is disposed
        // separately. Convert.ToString gives an empty string for both a NULL value and no row.
        using (cmd.Connection)
            return Convert.ToString(cmd.ExecuteScalar());
    }

    /// <summary>Текст последнего письма на адрес</summary>
    protected static string LastMail(string email)
    {
        // Only the first recipient of each message is compared; Last throws if no mail reached the
        // address.
        lock (Mails) return Mails.Last(m => m.ToAddresses[0].Address == email).MessageParts[0].BodyData;
    }

    /// <summary>Код из ссылки последнего письма на адрес</summary>
    protected static string MailedCode(string email)
    {
        return MailedLink(email)["code"];
    }

    /// <summary>Параметры ссылки последнего письма на адрес, как их прочтёт страница</summary>
    protected static System.Collections.Specialized.NameValueCollection MailedLink(string email)
    {
        // Takes the first run of non-space text starting with http in the body and parses its
        // query string, decoding values the way a page opened from that link would.
        return System.Web.HttpUtility.ParseQueryString(new Uri(Regex.Match(LastMail(email), @"http\S+").Value).Query);
    }

    protected static readonly Device Phone = new Device { device_id = "phone-1", device_model = "X", browser = "app", ip_address = "127.0.0.1" };

    /// <summary>Регистрация и подтверждение e-mail через Auth, как делает пользователь</summary>
    protected static void RegisterConfirmed(string email, string password = "secret12", string service = null)
    {
        Assert.Equal("200", Auth.RegistrationSend(new ValnoVo.RegistParameter { email = email, password = password, service = service, lastName = "Иванов", firstName = "Иван" }).code);
        Assert.Equal("200", Auth.ConfirmEmail(new ValnoVo.ConfirmParameter { email = email, code = MailedCode(email), service = service }).code);
    }

    /// <summary>Вход через Auth.Authorization, возвращает ключ авторизации</summary>
    protected static string Login(string email, string password = "secret12", string service = null, Device device = null)
    {
        // Most tests log in from the shared Phone device unless they pass their own.
        var key = Auth.Authorization(new ValnoVo.AuthParameter { email = email, password = password, service = service }, device ?? Phone);
        Assert.Equal("200", key.alert.code);
        return key.authkey;
    }
}

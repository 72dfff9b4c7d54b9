/*
 * Loads settings from a JSON file and copies them into static fields here and in other classes:
 * connection string, SMTP details, the service catalogue and per-service default limits. Load must
 * run before LoadControllers.Load, which reads the connection string and limit map. The shared
 * Json options match names case-insensitively, include public fields, handle enums as names and
 * leave non-ASCII text unescaped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVo.AdmissionTools.ApplicationsValues;
using ValnoVo.Application.Api;
using ValnoVo.Clients.MonitoringClient;
using ValnoVo.GARDELIAServices;
using ValnoVo.Interfaces;

/// <summary>
/// Настройки программы (appsettings.json) и точка записи в базу знаний (Repair)
/// </summary>
public static partial class Configuration
{
    public static string GARDELIA_MYSQL_CONNECTION_STRING;
    public static string SmtpHost;
    public static int SmtpPort;
    public static string SmtpFrom;
    public static string Prefix;

    /// <summary>
    /// Starts as a DummyMonitoringSender instance, so the field is non-null before anything else
    /// assigns it.
    /// </summary>
    public static IMonitoringSender MonitoringSender = new DummyMonitoringSender();

    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public class Settings
    {
        public string ConnectionString { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpFrom { get; set; }
        public string Prefix { get; set; }
        public string GardeliaUrl { get; set; }
        public string DefaultService { get; set; }
        public List<GARDELIAServiceModel> Services { get; set; }
    }

    public static void Load(string path)
    {
        Settings settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json);
        GARDELIA_MYSQL_CONNECTION_STRING = settings.ConnectionString;
        SmtpHost = settings.SmtpHost;
        SmtpPort = settings.SmtpPort;
        SmtpFrom = settings.SmtpFrom;
        Prefix = settings.Prefix;
        GARDELIAServiceMethods.GARDELIA_URL = settings.GardeliaUrl;
        GARDELIAServiceMethods.DefaultServiceId = settings.DefaultService;
        // Services are keyed by Id; a duplicate Id throws ArgumentException and a missing Services
        // list throws ArgumentNullException.
        GARDELIAServiceMethods.Services = settings.Services.ToDictionary(s => s.Id);
        // Only services with DefaultLimits enter the map, keyed by Id parsed as an integer: Id
        // "12" becomes key 12, and a non-numeric Id throws FormatException.
        LoadControllers.appDefaultValues = settings.Services.Where(s => s.DefaultLimits != null)
            .ToDictionary(s => int.Parse(s.Id), s => s.DefaultLimits);
    }
}

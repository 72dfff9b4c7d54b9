/*
 * Describes the services configured in settings and looks them up by string id. Configuration.Load
 * fills Services, GARDELIA_URL and DefaultServiceId; a lookup by unknown id falls back to the
 * default service, and connected or skip-check lists are read from the service found.
 */
using System.Collections.Generic;
using ValnoVo.AdmissionTools.ApplicationsValues;

namespace ValnoVo.GARDELIAServices
{
    /// <summary>
    /// Сервис из настроек (appsettings.json)
    /// </summary>
    public class GARDELIAServiceModel
    {
        /// <summary>
        /// DOMAIN - ссылки на собственном адресе сервиса, ALIAS - на сайте GARDELIA под именем сервиса
        /// </summary>
        public enum REQUEST_TYPE { DOMAIN, ALIAS }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public REQUEST_TYPE RequestType { get; set; }
        /// <summary>
        /// The value "0" means no directory link; AddService writes a lib 101 row only for other
        /// values.
        /// </summary>
        public string UserDir { get; set; } = "0";
        public string UserDirSort { get; set; } = "14";
        public string GuestDir { get; set; }
        public string DirParentId { get; set; }
        public string DirSort { get; set; } = "14";
        public bool ByPassUserCheck { get; set; }
        /// <summary>Библиотека и уровень ролей сервиса, (0, 0) - без ролей</summary>
        public (ushort lib, int level) CodeData { get; set; }
        public List<string> CanCreateUsersOfServices { get; set; }
        public Dictionary<string, string> MailTemplatesDescMap { get; set; } = new Dictionary<string, string>();
        public List<string> ConnectedServices { get; set; }
        public List<string> SkipCheckForServices { get; set; }
        public ValuesLimits DefaultLimits { get; set; }

        public GARDELIAServiceModel() { }

        public GARDELIAServiceModel(string id, string name, string url, REQUEST_TYPE requestType)
        {
            Id = id;
            Name = name;
            Url = url;
            RequestType = requestType;
        }

        /// <summary>Адрес, на котором строятся ссылки писем сервиса</summary>
        public string LinkBase => RequestType == REQUEST_TYPE.ALIAS ? GARDELIAServiceMethods.GARDELIA_URL + "/" + Name : Url;
    }

    public static class GARDELIAServiceMethods
    {
        public static string GARDELIA_URL;
        public static string DefaultServiceId;
        /// <summary>
        /// Keyed by Id; replaced whole by Configuration.Load.
        /// </summary>
        public static Dictionary<string, GARDELIAServiceModel> Services = new Dictionary<string, GARDELIAServiceModel>();

        /// <summary>
        /// A null id returns false instead of reaching Dictionary.TryGetValue, which throws on a
        /// null key.
        /// </summary>
        public static bool TryGetService(string id, out GARDELIAServiceModel service)
        {
            service = null;
            return id != null && Services.TryGetValue(id, out service);
        }

        public static GARDELIAServiceModel GetServiceByIdOrDefault(string id)
        {
            // Falls back to the default service for a null or unknown id; throws if the default id
            // itself is missing from Services.
            return TryGetService(id, out var service) ? service : Services[DefaultServiceId];
        }

        public static GARDELIAServiceModel GetServiceByIdOrDefault(int id)
        {
            // Example: 12 is looked up as "12".
            return GetServiceByIdOrDefault(id.ToString());
        }
    }

    public static class ConnectedGARDELIAServices
    {
        /// <summary>Сервисы, подключаемые вместе с сервисом</summary>
        public static List<string> GetConnectedServicesToAdd(string serviceId)
        {
            // Null for an unknown service or one without ConnectedServices; callers must handle
            // null, as AddServiceWithConnectedServices does.
            return GARDELIAServiceMethods.TryGetService(serviceId, out var service) ? service.ConnectedServices : null;
        }

        /// <summary>Может ли ключ сервиса проходить проверку за запрошенный сервис</summary>
        public static bool CanServiceSkipCheckForRequestedService(string serviceId, string requestedServiceId)
        {
            // False for an unknown service or a missing list. Example: service "3" with
            // SkipCheckForServices ["7"] may pass for "7" but not for "8".
            return GARDELIAServiceMethods.TryGetService(serviceId, out var service)
                && service.SkipCheckForServices != null && service.SkipCheckForServices.Contains(requestedServiceId);
        }
    }
}

/*
 * Request and response shapes for the billing API: rights checks, authorization, registration,
 * guest accounts and adding services. Responses carry an Alert describing the outcome, and some
 * add a payload such as an authorization key or user details. ResponseAlertData<T> wraps a payload
 * of any type with an alert, and the Permit here is the input of CheckRights and of the monitoring
 * sender.
 */
using System.Collections.Generic;

namespace GARDELIANeedStuff.DataContainer.Billing
{
    /// <summary>
    /// Запрос проверки прав: ключ сервиса (key) или ключ авторизации (authkey), сервис и шлюзы
    /// </summary>
    public class Permit
    {
        /// <summary>
        /// Either key identifies the caller: key matches service keys indexed in Access.Key,
        /// authkey matches device keys indexed in Access.AuthKey.
        /// </summary>
        public string key { get; set; }
        public string authkey { get; set; }
        public string application { get; set; }
        /// <summary>
        /// Nullable, so a request may omit the count.
        /// </summary>
        public uint? RequestCount { get; set; }
        /// <summary>
        /// Pair is also the key type of Padlock.Locks, and compares by value.
        /// </summary>
        public List<Pair> libids { get; set; }
        public List<Gateway> gateway { get; set; }
    }
}

namespace GARDELIANeedStuff.Requests.Billing
{
    public class RequestUserServicesByAuthKey
    {
        public string authkey { get; set; }
    }
}

namespace GARDELIANeedStuff.Requests.Billing.Auth
{
    public class RequestRegistrationSend
    {
        public string email { get; set; }
        public string password { get; set; }
        public string service { get; set; }
        public string parent_id { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string roleCode { get; set; }
    }

    public class RequestAuthorization
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string Service { get; set; }
    }
}

namespace GARDELIANeedStuff.Responses.Billing.Auth
{
    public class ResponseAuthorization
    {
        public Alert Alert { get; set; }
        public string Authkey { get; set; }
    }
}

namespace GARDELIANeedStuff.Requests.Billing.User
{
    public class RequestAddServiceByAuthkey
    {
        public string Authkey { get; set; }
        /// <summary>
        /// An integer, while services elsewhere are keyed by string; GetServiceByIdOrDefault(int)
        /// bridges them with ToString, so 7 becomes "7".
        /// </summary>
        public int Service { get; set; }
    }
}

namespace GARDELIANeedStuff.Responses.Billing.User
{
    public class ResponseAddServiceByAuthkey
    {
        public Alert Alert { get; set; }
    }
}

namespace GARDELIANeedStuff.Requests.Billing.AuthChecks
{
    public class RequestGetUserInfoByEmail
    {
        public string Email { get; set; }
    }
}

namespace GARDELIANeedStuff.Responses.Billing.AuthChecks
{
    public class ResponseGetUserInfoByEmail
    {
        public Alert Alert { get; set; }
        public int UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public bool IsEmailConfirmed { get; set; }
        /// <summary>
        /// Service ids as integers, like the Service field of RequestAddServiceByAuthkey, unlike
        /// the string ids of the settings catalogue.
        /// </summary>
        public List<int> Services { get; set; }
    }
}

namespace GARDELIANeedStuff.Requests.Billing.Guest
{
    public class RequestCreate
    {
        public string Application { get; set; }
    }

    public class RequestRegisterUserFromGuest
    {
        public string Application { get; set; }
        public string Authkey { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
    }
}

namespace GARDELIANeedStuff.Responses.Billing.Guest
{
    public class ResponseCreate
    {
        public Alert Alert { get; set; }
        public string Authkey { get; set; }
    }

    public class ResponseRegisterUserFromGuest
    {
        public Alert Alert { get; set; }
    }
}

namespace GARDELIANeedStuff.Responses
{
    /// <summary>
    /// Generic envelope pairing an outcome Alert with a payload of any type.
    /// </summary>
    public class ResponseAlertData<T>
    {
        public Alert alert { get; set; }
        public T data { get; set; }
    }
}

namespace GARDELIANeedStuff.Responses.Billing.ResponseData
{
    public class RDGenerateUserByAuthkey
    {
        public uint user_id { get; set; }
    }
}

/*
 * Plain data classes with public auto-properties and no behaviour, carrying registration, login,
 * confirmation, alert-name and library/text payloads, several of them paired with a Permit.
 */
using ValnoVo.Model;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;
using System.Collections.Generic;

namespace ValnoVo
{
    // Для регистрации аккаунта
    public class RegistParameter : GARDELIANeedStuff.Requests.Billing.Auth.RequestRegistrationSend 
    {
        
    }

    // Для авторизации
    public class AuthParameter
    {
        public string email { get; set; }
        public string password { get; set; }
        public string service { get; set; }
    }

    // Для подтверждения регистрации
    public class ConfirmParameter
    {
        public string email { get; set; }
        public string code { get; set; }
        public string service { get; set; }
        public string parent_id { get; set; }
    }

    public class AuthKey
    {
        public string authkey { get; set; }
        public Alert alert { get; set; }
    }

    public class AlertsNames
    {
        public Alerts alerts { get; set; }
        public List<string> names { get; set; }
    }

    /// <summary>
    /// Holds the same two members as AlertsNames plus a parallel namesShort list.
    /// </summary>
    public class AlertsNameShort 
    {
        public Alerts alerts { get; set; }
        public List<string> names { get; set; }
        public List<string> namesShort { get; set; }
    }


    public class AlertsNamesMore
    {
        /// <summary>
        /// Starts as an empty list, so items can be added at once; names below has no initializer
        /// and stays null until assigned.
        /// </summary>
        public List<Alert> alerts { get; set; } = new List<Alert>(); // слова
        public List<List<BelNameSmall>> names { get; set; } //результат запроса


    }
    public class AlertGetNameDB
    {
        public Alert alert { get; set; }
        /// <summary>
        /// The keys are typed object, so they match by their runtime type's equality: a boxed int 1
        /// and a boxed long 1 are two different keys.
        /// </summary>
        public Dictionary<object, string> result { get; set; }
    }



    public class KeyLib_Ids
    {
        public Permit permit { get; set; }
        /// <summary>
        /// A ushort library number, so 0 to 65535.
        /// </summary>
        public ushort lib { get; set; }
        public List<uint> id { get; set; }
    }
    public class KeyLib
    {
        public Permit permit { get; set; }
        public ushort lib { get; set; }
    }
    public class KeyText
    {
        public Permit permit { get; set; }
        public List<ushort> libs { get; set; }
        public string text { get; set; }
    }
    /// <summary>
    /// Unlike the Key* classes, this one carries key and authkey strings instead of a Permit, and
    /// both a single text and a texts list.
    /// </summary>
    public class TextParsConcept
    {
        public string key { get; set; }
        public string authkey { get; set; }
        public List<ushort> lib { get; set; }
        public List<ushort> tool { get; set; }
        public string text { get; set; }
        public List<string> texts { get; set; }

    }
}

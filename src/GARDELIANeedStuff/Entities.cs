/*
 * Plain entity types for the in-memory billing cache and for answers: users, their devices and
 * services, gateway locks and alerts. UserCore links to its records by index: linksUserService
 * holds positions in Access.UserService and linksUserDevice holds keys of Access.UserDevice, both
 * set by LoadControllers.Load.
 */
using System;
using System.Collections.Generic;

namespace GARDELIANeedStuff
{
    public class Alert
    {
        /// <summary>
        /// Template.Send fills code with "200" on success and "400" on failure, and level with
        /// "success" or "error".
        /// </summary>
        public string code { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public string level { get; set; }
        public bool sticky { get; set; }
    }

    public class AlertUserID
    {
        public Alert alert { get; set; }
        public uint userid { get; set; }
        public List<string> applications { get; set; }
    }

    public class LibId
    {
        public ushort lib { get; set; }
        public uint id { get; set; }
    }

    /// <summary>
    /// A struct, so two Pairs with equal lib and id compare equal and hit the same Locks entry.
    /// </summary>
    public struct Pair
    {
        public ushort lib;
        public uint id;

        public Pair(ushort lib, uint id)
        {
            this.lib = lib;
            this.id = id;
        }
    }

    public class Gateway
    {
        public LibId LibId { get; set; }
        public int action { get; set; }
    }

    public class Bolt
    {
        /// <summary>
        /// Copied from a gateway lock row's value_a and value_d; an empty value loads as 0.
        /// </summary>
        public int value_a { get; set; }
        public int value_d { get; set; }
    }

    /// <summary>
    /// Услуга пользователя: статус (1 активна, 0 деактивирована, -1 заблокирована), лимиты, счётчики и замки шлюзов
    /// </summary>
    public class Padlock
    {
        public int id { get; set; }
        /// <summary>
        /// The service id as a string, taken from the row's id_b and matched against service ids
        /// from settings.
        /// </summary>
        public string application { get; set; }
        public int status { get; set; }
        /// <summary>
        /// Initialised so a new Padlock starts with a non-null userid; AddService overwrites it.
        /// </summary>
        public LibId userid { get; set; } = new LibId();
        public double rate_limit { get; set; }
        public uint minute_limit { get; set; }
        public uint day_limit { get; set; }
        public uint total_limit { get; set; }
        public uint total_request { get; set; }
        public uint day_request { get; set; }
        public uint minute_request { get; set; }
        public uint actual_request { get; set; }
        public DateTime last_request { get; set; }
        public DateTime minute_fix { get; set; }
        public DateTime date_fix { get; set; }
        public DateTime date_stop { get; set; }
        /// <summary>
        /// Keyed by gateway (lib, id); starts empty rather than null.
        /// </summary>
        public Dictionary<Pair, Bolt> Locks { get; set; } = new Dictionary<Pair, Bolt>();
    }

    /// <summary>
    /// Учётная запись: status 10 - ожидает подтверждения e-mail, 1 - ожидает подключения сервиса, 0 - активна
    /// </summary>
    public class UserCore
    {
        public LibId userid { get; set; }
        public string pass { get; set; }
        public string code { get; set; }
        public byte status { get; set; }
        public DateTime dateTime { get; set; }
        public List<uint> linksUserService { get; set; }
        public List<uint> linksUserDevice { get; set; }
        public bool IsGuest { get; set; }
        public bool IsEmailConfirmed { get; set; }
        public bool IsServicePending { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public string recoveryCode { get; set; }
        public DateTime recoveryDate { get; set; }
    }

    public class AuthkeyDevice
    {
        public int id { get; set; }
        /// <summary>
        /// Empty after logout; only non-empty keys are indexed in Access.AuthKey.
        /// </summary>
        public string authkey { get; set; }
        public string device_id { get; set; }
        public string browser { get; set; }
        public string ip_address { get; set; }
        public DateTime last_request { get; set; }
        public LibId userid { get; set; }
    }
}

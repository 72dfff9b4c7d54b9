using System.Collections.Generic;
using GARDELIANeedStuff;

namespace CachedBilling.Data
{
    /// <summary>
    /// Кэш биллинга в памяти, заполняется из базы при старте (LoadControllers.Load)
    /// </summary>
    public static class Access
    {
        /// <summary>Пользователи по e-mail</summary>
        public static Dictionary<string, UserCore> LogUser = new Dictionary<string, UserCore>();
        public static Dictionary<uint, UserCore> IdUser = new Dictionary<uint, UserCore>();
        public static List<UserCore> User = new List<UserCore>();
        /// <summary>Устройства пользователей, ключи 0..Count-1</summary>
        public static Dictionary<uint, AuthkeyDevice> UserDevice = new Dictionary<uint, AuthkeyDevice>();
        public static List<Padlock> UserService = new List<Padlock>();
        /// <summary>Ключ авторизации -> индекс устройства</summary>
        public static Dictionary<string, uint> AuthKey = new Dictionary<string, uint>();
        /// <summary>Ключ сервиса -> индекс услуги пользователя</summary>
        public static Dictionary<string, uint> Key = new Dictionary<string, uint>();
    }
}

/*
 * Rebuilds the in-memory Access cache from the database. Load clears every Access collection, then
 * reads users (lib 902), their devices (lib 146), user services (lib 905 linked to 902) and
 * gateway locks (lib 905 linked to 905), in that order because each pass looks up objects built by
 * the one before. Each attribute table is read whole once by Attributes and queried per row with
 * Get. Configuration.Load must run first to set the connection string and appDefaultValues.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;
using CachedBilling.Data;
using GARDELIANeedStuff;
using GARDELIANeedStuff.Models;
using ValnoVo.AdmissionTools.ApplicationsValues;

namespace ValnoVo.Application.Api
{
    /// <summary>
    /// Загрузка кэша Access из базы знаний при старте
    /// </summary>
    public class LoadControllers
    {
        /// <summary>Лимиты по умолчанию по id сервиса (из настроек)</summary>
        public static Dictionary<int, ValuesLimits> appDefaultValues;

        public static void Load()
        {
            string conn = Configuration.GARDELIA_MYSQL_CONNECTION_STRING;
            // Clearing first makes a second Load replace the cache instead of appending, and
            // restarts device and service indexes, taken from Count, at 0.
            Access.LogUser.Clear();
            Access.IdUser.Clear();
            Access.User.Clear();
            Access.UserDevice.Clear();
            Access.UserService.Clear();
            Access.AuthKey.Clear();
            Access.Key.Clear();

            // Пользователи: flag 1 - e-mail не подтверждён, value_a -1 - гость
            var varchar = Attributes("lib_902_varchar");
            var date = Attributes("lib_902_date");
            foreach (FieldsBel bel in Requ.BelWhere(902, conn, new List<FiltrGardeliaRead>()))
            {
                // Convert.ToString turns a missing attribute, which Get returns as null, into an
                // empty string, so the checks below compare with "" and never meet null.
                string code = Convert.ToString(Get(varchar, bel.id, "verificationKey"));
                bool confirmed = bel.flag != "1";
                // Status is 10 for an unconfirmed e-mail whatever the key, 1 when confirmed with a
                // non-empty verificationKey, else 0. Example: flag "0" and key "abc" give 1 and
                // IsServicePending true.
                var user = new UserCore
                {
                    userid = new LibId { lib = 902, id = (uint)bel.id },
                    pass = Convert.ToString(Get(varchar, bel.id, "pass")),
                    code = code,
                    status = (byte)(!confirmed ? 10 : code != "" ? 1 : 0),
                    IsEmailConfirmed = confirmed,
                    IsServicePending = confirmed && code != "",
                    IsGuest = bel.value_a == "-1",
                    dateTime = Get(date, bel.id, "date_registration") is DateTime dr ? dr : DateTime.MinValue,
                    recoveryCode = Convert.ToString(Get(varchar, bel.id, "recoveryCode")),
                    recoveryDate = Get(date, bel.id, "recoveryDate") is DateTime rd ? rd : DateTime.MinValue,
                    firstName = Convert.ToString(Get(varchar, bel.id, "firstName")),
                    lastName = Convert.ToString(Get(varchar, bel.id, "lastName")),
                    middleName = Convert.ToString(Get(varchar, bel.id, "middleName")),
                    linksUserService = new List<uint>(),
                    linksUserDevice = new List<uint>()
                };
                Access.User.Add(user);
                Access.IdUser[(uint)bel.id] = user;
                string email = Convert.ToString(Get(varchar, bel.id, "email"));
                // Users without an e-mail cannot be found by address; if two users share one, the
                // later row wins.
                if (email != "") Access.LogUser[email] = user;
            }

            // Устройства: code - ключ авторизации, "777" - выход
            varchar = Attributes("lib_146_varchar");
            date = Attributes("lib_146_date");
            foreach (FieldsBel bel in Requ.BelWhere(146, conn, new List<FiltrGardeliaRead>()))
            {
                // Devices whose owner is not a loaded user are skipped; an empty or non-numeric
                // id_a throws FormatException and stops the load.
                if (!Access.IdUser.TryGetValue(Convert.ToUInt32(bel.id_a), out UserCore user)) continue;
                // Taken before Add, so device keys run 0, 1, 2 without gaps and the same number
                // goes into AuthKey and the user's links.
                uint index = (uint)Access.UserDevice.Count;
                // A logged-out device keeps its row but gets an empty key, so it stays out of
                // AuthKey below.
                string authkey = bel.code == "777" ? "" : bel.code;
                Access.UserDevice.Add(index, new AuthkeyDevice
                {
                    id = bel.id,
                    authkey = authkey,
                    device_id = Convert.ToString(Get(varchar, bel.id, "device_id")),
                    browser = Convert.ToString(Get(varchar, bel.id, "browser")),
                    ip_address = Convert.ToString(Get(varchar, bel.id, "ip_address")),
                    last_request = Get(date, bel.id, "last_request") is DateTime lr ? lr : DateTime.MinValue,
                    userid = new LibId { lib = 902, id = user.userid.id }
                });
                if (authkey != "") Access.AuthKey[authkey] = index;
                user.linksUserDevice.Add(index);
            }

            // Услуги пользователей (lib_a 902), лимиты - из базы или по умолчанию для сервиса
            var numbers = Attributes("lib_905_double");
            date = Attributes("lib_905_date");
            // Service objects by row id for the final pass; locks whose id_a names no row loaded
            // here are dropped, and a repeated (lib, id) gateway keeps the last Bolt.
            var padlocks = new Dictionary<int, Padlock>();
            foreach (FieldsBel bel in Requ.BelWhere(905, conn, Filter(FiltrFields.LibA, "902")))
            {
                if (!Access.IdUser.TryGetValue(Convert.ToUInt32(bel.id_a), out UserCore user)) continue;
                // Defaults are found by id_b parsed as a number; a null map, non-numeric id_b or
                // unconfigured service gives an empty ValuesLimits, whose nulls become 0 below.
                ValuesLimits def = appDefaultValues != null && int.TryParse(bel.id_b, out int app) && appDefaultValues.TryGetValue(app, out var dv) ? dv : new ValuesLimits();
                DateTime last = Get(date, bel.id, "last_request") is DateTime l ? l : DateTime.MinValue;
                // Each limit takes the stored value, else the service default, else 0; the uint
                // cast drops the fraction. Example: no stored day_limit with default 500 gives
                // 500; stored minute_limit 59.9 gives 59.
                var padlock = new Padlock
                {
                    id = bel.id,
                    application = bel.id_b,
                    status = Int(bel.value_a),
                    userid = new LibId { lib = 902, id = user.userid.id },
                    rate_limit = (double?)Get(numbers, bel.id, "rate_limit") ?? def.rate_limit.GetValueOrDefault(),
                    minute_limit = (uint)((double?)Get(numbers, bel.id, "minute_limit") ?? def.minute_limit.GetValueOrDefault()),
                    day_limit = (uint)((double?)Get(numbers, bel.id, "day_limit") ?? def.day_limit.GetValueOrDefault()),
                    total_limit = (uint)((double?)Get(numbers, bel.id, "total_limit") ?? def.total_limit.GetValueOrDefault()),
                    total_request = (uint)((double?)Get(numbers, bel.id, "total_request") ?? 0),
                    day_request = (uint)((double?)Get(numbers, bel.id, "day_request") ?? 0),
                    last_request = last,
                    date_fix = last.Date, // чтобы дневной счётчик пережил перезагрузку
                    date_stop = Get(date, bel.id, "date_stop") is DateTime ds ? ds : DateTime.MinValue
                };
                uint index = (uint)Access.UserService.Count;
                Access.UserService.Add(padlock);
                user.linksUserService.Add(index);
                if (bel.code != "") Access.Key[bel.code] = index;
                padlocks[bel.id] = padlock;
            }

            // Замки шлюзов (lib_a 905): id_a - строка услуги, lib_b/id_b - шлюз
            foreach (FieldsBel bel in Requ.BelWhere(905, conn, Filter(FiltrFields.LibA, "905")))
                if (padlocks.TryGetValue(Int(bel.id_a), out Padlock padlock))
                    padlock.Locks[new Pair(Convert.ToUInt16(bel.lib_b), Convert.ToUInt32(bel.id_b))] = new Bolt { value_a = Int(bel.value_a), value_d = Int(bel.value_d) };
        }

        private static List<FiltrGardeliaRead> Filter(FiltrFields field, string value)
        {
            return new List<FiltrGardeliaRead> { new FiltrGardeliaRead { Field = field, Condition = FiltrCondition.EQUALS, Vals = new List<string> { value } } };
        }

        private static int Int(string s)
        {
            return s == "" ? 0 : Convert.ToInt32(s);
        }

        /// <summary>Атрибуты таблицы lib_N_model: master_id -> field -> value (последняя запись поля)</summary>
        private static Dictionary<int, Dictionary<string, object>> Attributes(string table)
        {
            // Each call opens its own connection and holds the entire table in memory, so Load
            // reads each attribute table once.
            var result = new Dictionary<int, Dictionary<string, object>>();
            using var conn = new MySqlConnection(Configuration.GARDELIA_MYSQL_CONNECTION_STRING);
            conn.Open();
            using var reader = new MySqlCommand("SELECT `master_id`, `field`, `value` FROM `" + table + "` ORDER BY `id`", conn).ExecuteReader();
            while (reader.Read())
            {
                int master = reader.GetInt32(0);
                if (!result.TryGetValue(master, out var fields)) result[master] = fields = new Dictionary<string, object>();
                // Ascending id order plus overwriting by indexer means the highest-id row for a
                // field wins; SQL NULL arrives as DBNull.Value and is filtered by Get.
                fields[reader.GetString(1)] = reader.GetValue(2);
            }
            return result;
        }

        private static object Get(Dictionary<int, Dictionary<string, object>> attributes, int id, string field)
        {
            // Null when the master id has no attributes, the field is absent or its value is SQL
            // NULL. Example: no recoveryDate gives null, which the caller turns into
            // DateTime.MinValue.
            return attributes.TryGetValue(id, out var fields) && fields.TryGetValue(field, out object v) && v != DBNull.Value ? v : null;
        }
    }
}

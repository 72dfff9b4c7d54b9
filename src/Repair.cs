/*
 * Applies a list of add, update and delete commands to the lib tables over one MySQL connection
 * and one transaction. The transaction commits only when real is true; otherwise it rolls back, so
 * the run is a dry run that still reports counts. The "bel" model writes to `lib_N` using the
 * fixed column list. Other models write to `lib_N_<model>` with text for "names" and value for the
 * rest. Inserted ids can be registered under csv keys for later commands, so command order
 * matters, and any exception ends the batch with a single error response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using GARDELIANeedStuff;

public static partial class Configuration
{
    /// <summary>
    /// Моделирование знаний: команды add/updat/delet по таблицам lib_N (bel) и lib_N_model в одной транзакции
    /// </summary>
    public static class Repair
    {
        private static readonly string[] BelColumns = { "parent_id", "sort", "level", "code", "lib_a", "id_a", "lib_b", "id_b", "value_a", "value_b", "flag" };

        /// <param name="real">false - выполнить и откатить</param>
        /// <param name="user">пользователь записи, если у команды он не указан</param>
        public static ResponseModeling ModelinglGARDELIA(List<FieldsGARDELIA> commands, bool real, int user)
        {
            var response = new ResponseModeling();
            // An empty list returns before any connection is opened.
            if (commands.Count == 0)
            {
                response.coment = "Нет команд";
                return response;
            }
            // Maps a command's csv_id to the id its insert produced; looking up a key not yet
            // added throws KeyNotFoundException, which the catch reports as an error.
            var csv = new Dictionary<string, int>();
            var done = new Dictionary<string, int> { ["add"] = 0, ["updat"] = 0, ["delet"] = 0 };
            try
            {
                using var conn = new MySqlConnection(GARDELIA_MYSQL_CONNECTION_STRING);
                conn.Open();
                using var tr = conn.BeginTransaction(); // без Commit откатывается при Dispose
                foreach (FieldsGARDELIA c in commands)
                {
                    // For example, lib 5 with model "bel" gives `lib_5`, and with model "names"
                    // gives `lib_5_names`.
                    bool bel = c.model == "bel", names = c.model == "names";
                    string table = "`lib_" + c.lib + (bel ? "" : "_" + c.model) + "`";
                    // Заданные значения столбцов
                    var cols = new Dictionary<string, object>();
                    if (bel)
                    {
                        foreach (string col in BelColumns)
                        {
                            object v = typeof(FieldsGARDELIA).GetProperty(col).GetValue(c);
                            // Null properties are skipped, so an update sets only the columns
                            // given.
                            if (v != null) cols[col] = v;
                        }
                        // A csv reference overrides any explicit id_a or id_b.
                        if (c.csv_id_a != null) cols["id_a"] = csv[c.csv_id_a];
                        if (c.csv_id_b != null) cols["id_b"] = csv[c.csv_id_b];
                    }
                    else if (names && c.text != null) cols["text"] = c.text;
                    else if (!names && c.value != null) cols["value"] = c.value;

                    int id = c.id;
                    switch (c.action)
                    {
                        case "add":
                            // A user of 0 on the command falls back to the method's user argument.
                            if (bel) cols["user"] = c.user != 0 ? c.user : user;
                            else
                            {
                                cols["master_id"] = c.csv_master_id != null ? csv[c.csv_master_id] : Convert.ToInt32(c.master_id);
                                if (!names) cols["field"] = c.field;
                                // Mode 3 first deletes the existing rows for the same master_id,
                                // and the same field unless the model is names, reusing cols for
                                // @master_id and @field.
                                if (c.mode == 3)
                                    Exec(conn, tr, "DELETE FROM " + table + " WHERE `master_id` = @master_id" + (names ? "" : " AND `field` = @field"), cols);
                            }
                            // The new row id comes from LastInsertedId and is logged in place of
                            // c.id.
                            id = (int)Exec(conn, tr, "INSERT INTO " + table + " (`" + string.Join("`, `", cols.Keys) + "`) VALUES (@" + string.Join(", @", cols.Keys) + ")", cols);
                            if (c.csv_id != null) csv[c.csv_id] = id;
                            break;
                        case "updat":
                            string set = string.Join(", ", cols.Keys.Select(k => "`" + k + "` = @" + k));
                            // id is added after the SET list is built, so it is bound for WHERE
                            // but never assigned.
                            cols["id"] = c.id;
                            Exec(conn, tr, "UPDATE " + table + " SET " + set + " WHERE " + (c.where ?? "`id` = @id"), cols);
                            break;
                        case "delet":
                            // Only @id is bound here, so a where clause can refer to no other
                            // parameter.
                            Exec(conn, tr, "DELETE FROM " + table + " WHERE " + (c.where ?? "`id` = @id"), new Dictionary<string, object> { ["id"] = c.id });
                            break;
                        default:
                            throw new Exception("Неизвестное действие: " + c.action);
                    }
                    done[c.action]++;
                    response.log.Add(new LogModeling { id = id });
                }
                if (real) tr.Commit();
                else tr.Rollback();
            }
            catch (Exception e)
            {
                // The partial log and counts are discarded, and the uncommitted transaction is
                // disposed.
                return new ResponseModeling { totalerror = 1, coment = e.Message };
            }
            // For example, two adds and one delete with real false give "Добавлено: 2, изменено:
            // 0, удалено: 1 (откат)".
            response.coment = "Добавлено: " + done["add"] + ", изменено: " + done["updat"] + ", удалено: " + done["delet"] + (real ? "" : " (откат)");
            return response;
        }

        private static long Exec(MySqlConnection conn, MySqlTransaction tr, string sql, Dictionary<string, object> values)
        {
            using var cmd = new MySqlCommand(sql, conn, tr);
            foreach (var v in values) cmd.Parameters.AddWithValue("@" + v.Key, v.Value);
            cmd.ExecuteNonQuery();
            return cmd.LastInsertedId;
        }
    }
}

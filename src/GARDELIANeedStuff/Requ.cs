/*
 * Reads rows of one knowledge-base table per call and maps them to model objects. Each public
 * reader builds a table name from the lib number and a suffix. It then passes that name, the
 * filters, the paging values and a row-mapping delegate to Select. Select opens its own connection
 * and turns each filter into one parameterised condition, joining them with AND. It then runs the
 * query and maps each returned row. Filter columns are looked up only in Columns, so a FiltrFields
 * value without an entry there throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;
using GARDELIANeedStuff.Models;

namespace GARDELIANeedStuff
{
    /// <summary>
    /// Чтение таблиц базы знаний с фильтрами (условия через AND, значения параметрами)
    /// </summary>
    public static class Requ
    {
        /// <summary>
        /// Field-to-column map used when a filter becomes SQL text; a new FiltrFields member needs
        /// an entry here before it can be filtered on.
        /// </summary>
        private static readonly Dictionary<FiltrFields, string> Columns = new Dictionary<FiltrFields, string>
        {
            [FiltrFields.Id] = "id", [FiltrFields.Code] = "code", [FiltrFields.Level] = "level", [FiltrFields.LibA] = "lib_a",
            [FiltrFields.IdA] = "id_a", [FiltrFields.LibB] = "lib_b", [FiltrFields.MasterId] = "master_id"
        };

        public static List<FieldsBel> BelWhere(ushort lib, string conn, List<FiltrGardeliaRead> filters, int limit = -1, int offset = -1)
        {
            return Select("lib_" + lib, conn, filters, limit, offset, r =>
            {
                // id is converted on its own. Every other string property is then filled from the
                // column of the same name, so each such property needs a matching column in the
                // result.
                var bel = new FieldsBel { id = Convert.ToInt32(r["id"]) };
                foreach (var p in typeof(FieldsBel).GetProperties())
                    if (p.PropertyType == typeof(string)) p.SetValue(bel, Convert.ToString(r[p.Name]));
                return bel;
            });
        }

        public static List<FieldsVarchar> VarcharWhere(ushort lib, string conn, List<FiltrGardeliaRead> filters, int limit = -1, int offset = -1)
        {
            return Select("lib_" + lib + "_varchar", conn, filters, limit, offset, r => new FieldsVarchar
            {
                master_id = Convert.ToInt32(r["master_id"]), field = Convert.ToString(r["field"]), value = Convert.ToString(r["value"])
            });
        }

        public static List<FieldsDate> DateList(ushort lib, string conn, int limit = -1, int offset = -1)
        {
            // No filters are passed, so only limit and offset narrow the date rows.
            return Select("lib_" + lib + "_date", conn, new List<FiltrGardeliaRead>(), limit, offset, r => new FieldsDate
            {
                master_id = Convert.ToInt32(r["master_id"]), field = Convert.ToString(r["field"]), value = Convert.ToDateTime(r["value"])
            });
        }

        private static List<T> Select<T>(string table, string conn, List<FiltrGardeliaRead> filters, int limit, int offset, Func<MySqlDataReader, T> map)
        {
            using var connection = new MySqlConnection(conn);
            connection.Open();
            using var cmd = new MySqlCommand { Connection = connection };
            var where = new List<string>();
            foreach (FiltrGardeliaRead f in filters)
            {
                // names collects this filter's placeholders. A filter with an empty Vals list
                // becomes FALSE, and since conditions join with AND the whole query then returns
                // no rows.
                var names = new List<string>();
                foreach (string v in f.Vals)
                {
                    // Placeholders are numbered by the running count over the whole command, so
                    // later filters never reuse a name: values {a, b} then {c} give @p0, @p1 and
                    // @p2.
                    names.Add("@p" + cmd.Parameters.Count);
                    cmd.Parameters.AddWithValue(names[^1], v);
                }
                where.Add(names.Count == 0 ? "FALSE" : "`" + Columns[f.Field] + "`" + (f.Condition == FiltrCondition.IN ? " IN (" + string.Join(", ", names) + ")" : " = " + names[0]));
            }
            // IN lists every placeholder of the filter, while any other condition compares with
            // the first only. MySQL needs LIMIT before OFFSET, so an offset alone uses
            // int.MaxValue as the limit: limit -1 and offset 20 give LIMIT 2147483647 OFFSET 20.
            cmd.CommandText = "SELECT * FROM `" + table + "`" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                + (limit >= 0 || offset >= 0 ? " LIMIT " + (limit >= 0 ? limit : int.MaxValue) : "") + (offset >= 0 ? " OFFSET " + offset : "");
            var result = new List<T>();
            // Rows are mapped while the reader is open, so map must copy values out of the current
            // row rather than keep the reader.
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) result.Add(map(reader));
            return result;
        }
    }
}

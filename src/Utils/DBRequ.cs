/*
 * Runs a filtered SELECT against one numbered `lib_` table over MySQL and maps each returned row
 * into a FieldsBel object. The caller passes the table number and a raw SQL condition. A new
 * connection is opened and disposed for each call, and read errors are logged to the console and
 * then rethrown.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;
using GARDELIANeedStuff.Models;

namespace ValnoVo.Utils
{
    public static class DBRequ
    {
        /// <summary>
        /// The number becomes the table-name suffix and the where text is inserted as is after
        /// WHERE, so it must be a complete SQL condition; for example lib 5 and "id = 3" give
        /// SELECT * FROM `lib_5` WHERE id = 3.
        /// </summary>
        public static List<FieldsBel> BelWhere(UInt16 lib, string where)
        {
            var result = new List<FieldsBel>();
            using (MySqlConnection conn = new MySqlConnection(Configuration.GARDELIA_MYSQL_CONNECTION_STRING))
            {
                conn.Open();
                var query = "SELECT * FROM `lib_" + lib + "` WHERE " + where;
                using (MySqlCommand command = new MySqlCommand(query, conn))
                {

                    // Only reading is guarded here; failures in conn.Open run before this block
                    // and propagate without the console message.
                    try
                    {
                        using (var dataReader = command.ExecuteReader())
                        {
                            // Columns are read by position 0 to 20, so the table's column order
                            // must match this mapping. Column 0 must convert to Int32, and a NULL
                            // there throws. NULLs in the other columns become empty strings
                            // through Convert.ToString.
                            while (dataReader.Read())
                                result.Add(
                                    new FieldsBel
                                    {
                                        id = Convert.ToInt32(dataReader[0])
                                        ,
                                        master_parent = Convert.ToString(dataReader[1])
                                        ,
                                        parent_id = Convert.ToString(dataReader[2])
                                        ,
                                        depth = Convert.ToString(dataReader[3])
                                        ,
                                        sort = Convert.ToString(dataReader[4])
                                        ,
                                        level = Convert.ToString(dataReader[5])
                                        ,
                                        nature = Convert.ToString(dataReader[6])
                                        ,
                                        code = Convert.ToString(dataReader[7])
                                        ,
                                        lib_a = Convert.ToString(dataReader[8])
                                        ,
                                        id_a = Convert.ToString(dataReader[9])
                                        ,
                                        lib_b = Convert.ToString(dataReader[10])
                                        ,
                                        id_b = Convert.ToString(dataReader[11])
                                        ,
                                        sex = Convert.ToString(dataReader[12])
                                        ,
                                        value_a = Convert.ToString(dataReader[13])
                                        ,
                                        value_b = Convert.ToString(dataReader[14])
                                        ,
                                        value_c = Convert.ToString(dataReader[15])
                                        ,
                                        value_d = Convert.ToString(dataReader[16])
                                        ,
                                        ratio = Convert.ToString(dataReader[17])
                                        ,
                                        confirmed = Convert.ToString(dataReader[18])
                                        ,
                                        count = Convert.ToString(dataReader[19])
                                        ,
                                        flag = Convert.ToString(dataReader[20])
                                    }
                                );
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Ошибка: " + e);
                        // The bare throw keeps the original stack trace, and rows already read are
                        // dropped because the method never returns.
                        throw;
                    }
                }
            }
            // If no rows match, the result is an empty list, never null.
            return result;
        }
    }
}

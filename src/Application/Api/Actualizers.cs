/*
 * Keeps records of lib 905 in step with their stop dates and request counters. UpgradeDateKey
 * reads the stored date fields and writes each stop date back as a deactivation date, with an
 * expiry flag, in one batched parameterised SQL command. RecordRights walks the cached user access
 * entries, expires lapsed ones in memory and hands the collected field records to one
 * ModelinglUMKB call. The two methods share no state.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UMKBNeedStuff;
using utilityHellp;

namespace ValnoVo.Application.Api
{
    public class Actualizers
    {
        public static void UpgradeDateKey()
        {
            List<fieldsDate> duplicate = Requ.DateList(905, Configuration.UMKB_MYSQL_CONNECTION_STRING);
            DateTime Now = DateTime.Now;
            string value = "";
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            int Lay = 0;
            // Lay numbers each queued statement, so every one gets its own parameter names: two
            // date_stop rows give @date0/@id0 and @date1/@id1, and Lay ends at 2.
            for (int i = 0; i < duplicate.Count; i++)
            {
                if (duplicate[i].field== "date_stop")
                {
                    string ax = "";

                    // A stop date already in the past sets value_a to -1; today's later times or
                    // future dates set 1.
                    if (duplicate[i].value < Now)
                    {
                        ax = ", `value_a` = " + (-1);
                    }
                    else
                    {
                        ax = ", `value_a` = " + (1);
                    }

                    // Преобразование в строку вида "2024-07-23"
                    string datastring = Convert.ToDateTime(duplicate[i].value).ToString("yyyy-MM-dd");
                    value = value + "UPDATE `lib_905` SET `date_deactivation` = @date" + Lay + " "+ax +" WHERE `id` = @id" + Lay + ";";
                    parameters.Add(new MySqlParameter("@date" + Lay, datastring));
                    parameters.Add(new MySqlParameter("@id" + Lay, duplicate[i].master_id));
                    Lay++;
                }
            }

            Console.WriteLine(value);

            // With no date_stop rows the batch stays empty, so no connection is opened.
            if (value != "")
            {
                using (MySqlConnection conn = new MySqlConnection(Configuration.UMKB_MYSQL_CONNECTION_STRING))
                {
                    conn.Open();
                    MySqlCommand commandDatabase = new MySqlCommand(value, conn);
                    commandDatabase.Parameters.AddRange(parameters.ToArray());
                    int UpdateDo = Convert.ToInt32(commandDatabase.ExecuteScalar());
                }
            }

            // Lay is the number of statements queued, not a count reported by the server.
            Console.WriteLine("Кол-во обновленных записей = "+ Lay);
        }
        public static Report RecordRights()
        {            
            List<FieldsUMKB> umkbYghjFieldsUMKB = new List<FieldsUMKB>();
            List<FieldsUMKB> values = new List<FieldsUMKB>();   
            foreach (Padlock v in CachedBilling.Data.Access.UserService)
            {
                try
                {
                    // DateTime.MinValue marks an entry with no stop date, which never expires
                    // here.
                    if (v.status > 0 && v.date_stop != DateTime.MinValue && v.date_stop < DateTime.Now)
                    {
                        v.status = 0;
                        values.Add(new FieldsUMKB() { action = "updat", model = "bel", lib = 905, id = v.id, value_a = Convert.ToString(v.status) });
                    }


                    // Values are cleared after every entry, so a queued status change reaches the
                    // output only when the same entry also has actual_request set.
                    if (v.actual_request != 0)
                    {
                        values.Add(new FieldsUMKB() { action = "add", mode = 3, model = "double", lib = 905, master_id = Convert.ToString(v.id), field = "total_request", value = Convert.ToString(v.total_request) });
                        values.Add(new FieldsUMKB() { action = "add", mode = 3, model = "double", lib = 905, master_id = Convert.ToString(v.id), field = "day_request", value = Convert.ToString(v.day_request) });
                        values.Add(new FieldsUMKB() { action = "add", mode = 3, model = "date", lib = 905, master_id = Convert.ToString(v.id), field = "last_request", value = v.last_request.ToString("yyyy-MM-dd HH:mm:ss") });
                        v.actual_request = 0;
                        umkbYghjFieldsUMKB.AddRange(values);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("RecordRights Exception: " + ex.Message);
                }
                finally
                {
                    values.Clear();
                }
            }
            Report repor = Configuration.Repair.ModelinglUMKB(umkbYghjFieldsUMKB, true, 1000403);
            return repor;
        }
    }
}

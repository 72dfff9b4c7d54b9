/*
 * Maintenance jobs that bring lib 905 data and the in-memory Data.Access caches into line.
 * UpgradeDateKey copies stored date_stop values straight into MySQL. RecordRights turns off
 * expired padlocks and queues their request counters for saving. RemoveExpiredGuests deletes
 * guests with no activity for 30 days from storage and then from the caches. The last two send
 * their changes as FieldsGARDELIA records through Configuration.Repair.ModelinglGARDELIA.
 * RemoveExpiredGuests changes the caches only after that call reports no errors.
 */
using Data = CachedBilling.Data;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using GARDELIANeedStuff;
using GARDELIANeedStuff.DataContainer.Billing;
using GARDELIANeedStuff.Models;
using GARDELIANeedStuff.Requests.Billing.AuthChecks;

namespace ValnoVo.Application.Api
{
    public class ActualizersControllers : BaseControllers
    {
        /// <summary>
        /// Writes each date_stop value onto date_deactivation of its lib_905 row and sets value_a
        /// from whether that date has passed, then runs all the updates as one batch.
        /// </summary>
        public static void UpgradeDateKey()
        {
            List<FieldsDate> fd = Requ.DateList((ushort)905, Configuration.GARDELIA_MYSQL_CONNECTION_STRING, -1, -1);
            DateTime dtn = DateTime.Now;
            string sqls = "";
            int count = 0;
            for (int ii = 0; ii < fd.Count; ii++)
            {
                if (fd[ii].field == "date_stop")
                {
                    string dop = "";
                    // A date_stop equal to or later than the current time counts as active and
                    // gets 1. For example, one a day in the past gets -1.
                    if (fd[ii].value < dtn)
                    {
                        dop = ", `value_a` = " + (-1);
                    }
                    else
                    {
                        dop = ", `value_a` = " + 1;
                    }
                    // Only the date part is written, so the time of day in date_stop is dropped.
                    string nexts2 = Convert.ToDateTime(fd[ii].value).ToString("yyyy-MM-dd");
                    // Statements are joined end to end with semicolons so that one command runs
                    // them all; master_id is used as the lib_905 row id.
                    sqls += "UPDATE `lib_905` SET `date_deactivation` = '" + nexts2 + "' " + dop + " WHERE `id` = " + fd[ii].master_id + ";";
                    // count tracks statements built, not rows that MySQL reports as changed.
                    count++;
                }
            }
            Console.WriteLine(sqls);
            // With no date_stop entries nothing is sent to the database.
            if (sqls != "")
            {
                using MySqlConnection mySqlConnection = new MySqlConnection(Configuration.GARDELIA_MYSQL_CONNECTION_STRING);
                mySqlConnection.Open();
                using MySqlCommand mySqlCommand = new MySqlCommand(sqls, mySqlConnection);
                // The scalar result is discarded; the call only runs the batch.
                Convert.ToInt32(mySqlCommand.ExecuteScalar());
            }
            Console.WriteLine("Кол-во обновленных записей = " + count);
        }

        /// <summary>
        /// Walks every cached padlock, changing in-memory state and collecting matching write
        /// records. It then sends the whole collection in one ModelinglGARDELIA call and returns
        /// that response, even when nothing was collected.
        /// </summary>
        public static ResponseModeling RecordRights()
        {
            List<FieldsGARDELIA> total = new List<FieldsGARDELIA>();
            List<FieldsGARDELIA> pack = new List<FieldsGARDELIA>();
            foreach (Padlock padlock in Data.Access.UserService)
            {
                try
                {
                    // A padlock expires only if it is active, has a date_stop set (not MinValue)
                    // and that moment has passed. Its status becomes 0 in the cache first, and the
                    // queued update carries that 0 as value_a.
                    if (padlock.status > 0 & padlock.date_stop != DateTime.MinValue & padlock.date_stop < DateTime.Now)
                    {
                        padlock.status = 0;
                        pack.Add(new FieldsGARDELIA()
                        {
                            action = "updat",
                            model = "bel",
                            lib = 905,
                            id = padlock.id,
                            value_a = Convert.ToString(padlock.status)
                        });
                    }
                    // actual_request marks counters changed since the last run. The three records
                    // save total_request, day_request and last_request. Resetting it to 0 means
                    // padlocks with no new requests are skipped next time.
                    if (padlock.actual_request > 0)
                    {
                        pack.Add(new FieldsGARDELIA()
                        {
                            action = "add",
                            mode = 3,
                            model = "double",
                            lib = 905,
                            master_id = Convert.ToString(padlock.id),
                            field = "total_request",
                            value = Convert.ToString(padlock.total_request),
                        });
                        pack.Add(new FieldsGARDELIA()
                        {
                            action = "add",
                            mode = 3,
                            model = "double",
                            lib = 905,
                            master_id = Convert.ToString(padlock.id),
                            field = "day_request",
                            value = Convert.ToString(padlock.day_request),
                        });
                        pack.Add(new FieldsGARDELIA()
                        {
                            action = "add",
                            mode = 3,
                            model = "date",
                            lib = 905,
                            master_id = Convert.ToString(padlock.id),
                            field = "last_request",
                            value = padlock.last_request.ToString("yyyy-MM-dd HH:mm:ss"),
                        });
                        padlock.actual_request = 0;
                    }
                    // Records reach total only after a padlock is fully processed. If an exception
                    // stops one midway, none of its records are sent, though a status change made
                    // before the failure stays in the cache.
                    total.AddRange(pack);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("RecordRights Exception: " + e.Message);
                }
                finally
                {                   
                    // Clearing in finally empties pack for the next padlock whether or not this
                    // one succeeded.
                    pack.Clear();
                }
            }
            return Configuration.Repair.ModelinglGARDELIA(total, true, 0);
        }


        /// <summary>
        /// Finds guest users whose latest request across their padlocks and devices is more than 30
        /// days old. It deletes their rows through ModelinglGARDELIA, then detaches them from the
        /// caches.
        /// </summary>
        public static void RemoveExpiredGuests( )
        {
            Dictionary<uint, DateTime> guests = new Dictionary<uint, DateTime>();
            foreach (UserCore user in Data.Access.User)
            {
                // Each guest starts at MinValue, so a guest with no padlock or device always
                // counts as expired. Add throws if the same guest id appears twice.
                if (user.IsGuest) guests.Add(user.userid.id, DateTime.MinValue);
            }
            if(guests.Count == 0)
            {
                return;
            }

            // These two loops keep the latest last_request for each guest. AuthCheck refreshes
            // device last_request, so device activity keeps a guest alive.
            foreach (GARDELIANeedStuff.Padlock padlock in Data.Access.UserService)
            {
                if (!guests.TryGetValue(padlock.userid.id, out DateTime dt)) continue;
                if (padlock.last_request > dt) guests[padlock.userid.id] = padlock.last_request;
            }

            foreach (KeyValuePair<uint, GARDELIANeedStuff.AuthkeyDevice> item in Data.Access.UserDevice)
            {
                if (!guests.TryGetValue(item.Value.userid.id, out DateTime dt)) continue;
                if (item.Value.last_request > dt) guests[item.Value.userid.id] = item.Value.last_request;
            }
            // Example: a guest last seen 31 days ago falls before this cutoff and is removed,
            // while one seen 29 days ago stays.
            DateTime dtn = DateTime.Now.AddDays(-30);

            HashSet<uint> outdatedGuests = new HashSet<uint>();
            List<FieldsGARDELIA> fieldsDelete = new List<FieldsGARDELIA>( );
            foreach (KeyValuePair<uint, DateTime> item in guests)
            {
                if (item.Value < dtn)
                {
                    outdatedGuests.Add(item.Key);
                    // Each guest gets four deletes: the lib 902 row by its id, plus the rows in
                    // libs 146, 905 and 920 that point to it through lib_a = 902 and id_a.
                    fieldsDelete.Add(new FieldsGARDELIA()
                    {
                        action = "delet",
                        model = "bel",
                        mode = 1,
                        lib = 902,
                        where = $"`id` = {item.Key}",
                        user = 1000403,
                    });
                    fieldsDelete.Add(new FieldsGARDELIA()
                    {
                        action = "delet",
                        model = "bel",
                        mode = 1,
                        lib = 146,
                        where = $"`lib_a`=902 and `id_a`={item.Key}",
                        user = 1000403,
                    });
                    fieldsDelete.Add(new FieldsGARDELIA()
                    {
                        action = "delet",
                        model = "bel",
                        mode = 1,
                        lib = 905,
                        where = $"`lib_a`=902 and `id_a`={item.Key}",
                        user = 1000403,
                    });
                    fieldsDelete.Add(new FieldsGARDELIA()
                    {
                        action = "delet",
                        model = "bel",
                        mode = 1,
                        lib = 920,
                        where = $"`lib_a`=902 and `id_a`={item.Key}",
                        user = 1000403,
                    });
                }
            }
            // This call runs even when fieldsDelete is empty. A non-zero totalerror throws before
            // any cache change, so the caches stay as they were.
            ResponseModeling rm = Configuration.Repair.ModelinglGARDELIA(fieldsDelete, true, 1000403);
            if (rm.totalerror != 0)
            {
                throw new Exception("Ошибка в моделировании знаний: " + rm.coment);
            }

            foreach (uint outdatedGuest in outdatedGuests)
            {
                // A guest missing from IdUser is deleted in storage but left untouched in the
                // caches.
                if (Data.Access.IdUser.TryGetValue(outdatedGuest, out UserCore user))
                {
                    Data.Access.IdUser.Remove(outdatedGuest);
                    foreach (uint uad in user.linksUserDevice)
                    {
                        if (Data.Access.UserDevice.TryGetValue(uad, out GARDELIANeedStuff.AuthkeyDevice d))
                        {
                            // Only the auth-key mapping is removed, so the key no longer resolves
                            // in AuthCheck; the UserDevice entry itself stays.
                            Data.Access.AuthKey.Remove(d.authkey);
                        }
                    }
                    foreach (uint uas in user.linksUserService)
                    {
                        // The service slot is overwritten with an empty padlock rather than
                        // removed, which keeps every other index into UserService unchanged.
                        Data.Access.UserService[(int)uas] = new GARDELIANeedStuff.Padlock() { userid = new LibId() };
                    }
                    user.linksUserDevice.Clear();
                    user.linksUserService.Clear();
                }
            }
            outdatedGuests.Clear();
            guests.Clear();
        }
    }
}

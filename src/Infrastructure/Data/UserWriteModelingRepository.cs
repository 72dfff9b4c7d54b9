/*
 * Adds services to a user in the database first and then in the cache, so the cached Padlock
 * carries the row id the database assigned. AddService sends one lib 905 link from user to
 * service, plus a lib 101 directory link when a directory applies, and throws if modeling reports
 * errors. AddServiceWithConnectedServices adds the service and then each configured connected
 * service the user lacks.
 */
using System;
using System.Collections.Generic;
using GARDELIANeedStuff;
using ValnoVo.Core.Interfaces.Data;
using ValnoVo.GARDELIAServices;

namespace ValnoVo.Infrastructure.Data
{
    /// <summary>
    /// Записывает услуги пользователя в базу знаний и передаёт их в кэш
    /// </summary>
    public class UserWriteModelingRepository : IUserWriteRepository
    {
        private readonly IUserWriteRepository _cache;
        private readonly IUserReadRepository _read;

        public UserWriteModelingRepository(IUserWriteRepository cache, IUserReadRepository read)
        {
            _cache = cache;
            _read = read;
        }

        public void AddService(UserCore userCore, GARDELIAServiceModel service, Padlock padlock = null, string dir_parent_id = null)
        {
            // An explicit parent directory wins over the service's UserDir; the result "0" skips
            // the directory row.
            string dir = dir_parent_id ?? service.UserDir;
            var fields = new List<FieldsGARDELIA> {
                new FieldsGARDELIA { action = "add", model = "bel", lib = 905, level = "9115", lib_a = "902", id_a = userCore.userid.id.ToString(),
                    lib_b = "99", id_b = service.Id, value_a = "1", value_b = "1", user = 1000403 } };
            if (dir != "0")
                fields.Add(new FieldsGARDELIA { action = "add", model = "bel", lib = 101, level = "1053", lib_a = "902", id_a = dir,
                    lib_b = userCore.userid.lib.ToString(), id_b = userCore.userid.id.ToString(), user = 1000403 });

            ResponseModeling rep = Configuration.Repair.ModelinglGARDELIA(fields, true, 1000403);
            // The throw comes before the cache call, so a failed write leaves the cache unchanged.
            if (rep.totalerror != 0)
                throw new Exception("Ошибка в моделировании знаний: " + rep.coment);

            padlock = padlock ?? new Padlock();
            // log[0] is taken as the service row because that command is first in the list.
            padlock.id = rep.log[0].id;
            padlock.userid = new LibId { lib = 902, id = userCore.userid.id };
            // Passes the caller's dir_parent_id, which may be null, not the resolved dir.
            _cache.AddService(userCore, service, padlock, dir_parent_id);
        }

        public void AddServiceWithConnectedServices(UserCore userCore, GARDELIAServiceModel service, string dir_parent_id = null)
        {
            // int.Parse throws FormatException for a non-numeric service Id.
            if (!_read.IsUserCoreHasService(userCore, int.Parse(service.Id)))
                AddService(userCore, service, null, dir_parent_id);

            foreach (string connected in ConnectedGARDELIAServices.GetConnectedServicesToAdd(service.Id) ?? new List<string>())
            {
                if (GARDELIAServiceMethods.TryGetService(connected, out var connectedService)
                    && !_read.IsUserCoreHasService(userCore, int.Parse(connected)))
                    AddService(userCore, connectedService, null, dir_parent_id);
            }
        }
    }
}

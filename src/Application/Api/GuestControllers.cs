/*
 * Creates guest accounts and turns a guest into a registered user, with both methods working
 * against the cached indexes in CachedBilling.Data.Access. Create resolves the service, builds a
 * list of modeling records and submits it in one call to Configuration.Repair.ModelinglGARDELIA.
 * It takes the new user id from the first log entry, caches a guest UserCore and issues a device
 * authkey. RegisterUserFromGuest validates the request, then finds the guest by following authkey
 * to device to user id. It builds update and add records keyed to that id, mails the verification
 * key and writes the records. Only after a successful write does it change the cached UserCore and
 * index it by email.
 */
namespace ValnoVo.Application.Api
{
	public class GuestControllers : BaseControllers
	{
		public static GARDELIANeedStuff.Responses.Billing.Guest.ResponseCreate Create(GARDELIANeedStuff.Requests.Billing.Guest.RequestCreate request, ValnoVo.AdmissionTools.Device device)
		{
			ValnoVo.GARDELIAServices.GARDELIAServiceModel service;
			// An unknown application returns a bad-request alert before any record is built or
			// written.
			if (!ValnoVo.GARDELIAServices.GARDELIAServiceMethods.TryGetService(request.Application, out service))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseCreate()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomBadRequest("Application не найден")
				};
			}

			// Records are submitted together in order; the name and date records carry
			// csv_master_id "1", which matches the csv_id of the first record and links them to
			// it.
			var modeling = new System.Collections.Generic.List<GARDELIANeedStuff.FieldsGARDELIA>();
			var sort = "14";
			// The 16-character random value is used only to build the guest name.
			var login = UtilsControllers.CreatePassword(16);

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "bel",
				lib = 902,
				level = "951",
				csv_id = "1",
				parent_id = service.GuestDir,
				sort = sort,
				user = 1000403,
				flag = "1",
				value_a = "-1"
			});

			// For service Id 7 the name is the guest prefix followed by "7-" and the 16 random
			// characters.
			var guestName = "Гость " + service.Id + "-" + login;

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "names",
				lib = 902,
				csv_master_id = "1",
				text = guestName
			});

			// The same local time is written to the record as text and stored in
			// UserCore.dateTime, so both agree.
			var dateTime = System.DateTime.Now;
			var dateTimeString = dateTime.ToString("yyyy-MM-dd HH:mm:ss");

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "date",
				mode = 3,
				lib = 902,
				csv_master_id = "1",
				field = "date_registration",
				value = dateTimeString
			});

			if (ValnoVo.Core.Entities.Role.IsRoleRequired(service))
			{
				// This is taken before the role records are appended, so it points at the first of
				// them; with the three records above it is 4.
				var lineForRole = modeling.Count + 1;
				ValnoVo.Core.Entities.Role.PrepareModelingCreateRole(ref modeling, service.CodeData.Item1, service.CodeData.Item2, guestName);
				ValnoVo.Core.Entities.Role.PrepareModelingConnectUserToRole
				(
					ref modeling,
					service.CodeData.Item1.ToString(), null,
					lineForRole.ToString(), null,
					// права только на чтение
					"1"
				);
			}

			var modelinguser = Configuration.Repair.ModelinglGARDELIA(modeling, true, 1000403);
			// A null or empty log means nothing was created; the service's own comment becomes the
			// failure message and nothing is cached.
			if (modelinguser.log == null || modelinguser.log.Count == 0)
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseCreate()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomServerFailure(modelinguser.coment)
				};
			}

			// The id of the first log entry is taken as the user id; Convert.ToUInt32 throws if it
			// is not numeric.
			var userId = System.Convert.ToUInt32(modelinguser.log[0].id);
			var userCore = new GARDELIANeedStuff.UserCore()
			{
				userid = new GARDELIANeedStuff.LibId()
				{
					lib = 902,
					id = userId
				},
				IsGuest = true,
				IsEmailConfirmed = false,
				IsServicePending = false,
				linksUserService = new System.Collections.Generic.List<uint>(),
				linksUserDevice = new System.Collections.Generic.List<uint>(),
				dateTime = dateTime
			};

			// The service is attached before caching, so the cached user already has it when the
			// authkey is issued.
			ValnoVo.AdmissionTools.Authorization.AddServiceWithConnectedServicesToUserSafe(userCore, service, null);
			// IdUser is the index that RegisterUserFromGuest reads after resolving an authkey.
			CachedBilling.Data.Access.IdUser.Add(userId, userCore);
			CachedBilling.Data.Access.User.Add(userCore);

			// DeviceCheck supplies both the alert and the authkey returned to the caller.
			var authkey = ValnoVo.AdmissionTools.Authorization.DeviceCheck(userCore, device, false);
			return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseCreate()
			{
				Alert = authkey.alert,
				Authkey = authkey.authkey,
			};
		}

		public static GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest RegisterUserFromGuest
		(
			GARDELIANeedStuff.Requests.Billing.Guest.RequestRegisterUserFromGuest request
		)
		{
			ValnoVo.GARDELIAServices.GARDELIAServiceModel service;
			if (!ValnoVo.GARDELIAServices.GARDELIAServiceMethods.TryGetService(request.Application, out service))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomBadRequest("Application не найден")
				};
			}

			// Checks run in order and the first failure is returned; nothing is written before the
			// mail step.
			if (string.IsNullOrWhiteSpace(request.Email))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomBadRequest("Поле email не указано")
				};
			}
			
			if(request.Email.Contains(" "))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomBadRequest("Поле email содержит пробел")
				};
			}

			// An empty password passes this check but fails the length check; "12345" is rejected
			// and "123456" passes.
			if (request.Password == null || request.Password.Contains(" "))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomBadRequest("Пароль содержит пустую строку")
				};
			}

			if (request.Password.Length < 6)
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomLengthRequired("Пароль должен содержать не менее 6 символов")
				};
			}

			// A known email is always refused, with the message chosen by state: unconfirmed email
			// first, then a pending service, otherwise already registered.
			if (CachedBilling.Data.Access.LogUser.TryGetValue(request.Email, out var userCore))
			{
				if (!userCore.IsEmailConfirmed)
				{
					return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
					{
						Alert = ValnoVo.Templates.AlertTemplates.CustomForbidden("Адрес ожидает подтверждения. На указанный email, ранее была отправлена ссылка для подтверждения регистрации.")
					};
				}

				if (userCore.IsServicePending)
				{
					return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
					{
						Alert = ValnoVo.Templates.AlertTemplates.CustomForbidden("Заявка на подключение сервиса ожидает подтверждения. На указанный email, ранее была отправлена ссылка для активации сервиса.")
					};
				}

				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomForbidden("Пользователь с указанным адресом уже зарегистрирован.")
				};
			}

			// The authkey maps to a device index, the device holds the user id, and IdUser gives
			// the cached user.
			if (!CachedBilling.Data.Access.AuthKey.TryGetValue(request.Authkey, out var deviceIndex))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomBadRequest("Неверный authkey.")
				};
			}

			var authkeyDevice = CachedBilling.Data.Access.UserDevice[deviceIndex];
			userCore = CachedBilling.Data.Access.IdUser[authkeyDevice.userid.id];
			// Only a guest that already holds the requested service can be converted.
			if (!userCore.IsGuest)
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomForbidden("Запрошенный пользователь не является гостем")
				};
			}

			if (!ValnoVo.AdmissionTools.Authorization.UserHasService(userCore, service))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomForbidden("У гостя отсутствует запрошенный сервис")
				};
			}

			// The user already exists, so every record targets it by its id rather than by csv
			// links.
			var modeling = new System.Collections.Generic.List<GARDELIANeedStuff.FieldsGARDELIA>();

			// обновляем отдел на 902
			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "updat",
				model = "bel",
				mode = 3,
				lib = 902,
				level = "951",
				id = (int)userCore.userid.id,
				user = 1000403,
				value_a = "1",
				sort = service.UserDirSort.ToString(),
				parent_id = service.UserDir.ToString(),
				flag = "1"
			});

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "varchar",
				mode = 3,
				lib = 902,
				master_id = userCore.userid.id.ToString(),
				field = "email",
				value = request.Email
			});

			// The same hash is written to the pass field and kept in the cached UserCore.
			var passMD5 = UtilsControllers.GetMD5(request.Password);

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "varchar",
				mode = 3,
				lib = 902,
				master_id = userCore.userid.id.ToString(),
				field = "pass",
				value = passMD5
			});

			// The key is stored in its own field, sent in the mail and kept in UserCore.code.
			var verificationKey = UtilsControllers.CreatePASS(6);

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "varchar",
				mode = 3,
				lib = 902,
				master_id = userCore.userid.id.ToString(),
				field = "verificationKey",
				value = verificationKey
			});

			// Returning here writes nothing, because the records are only submitted after the mail
			// is sent.
			if (string.IsNullOrWhiteSpace(request.LastName))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = new GARDELIANeedStuff.Alert()
					{
						code = "Bad Request",
						title = "Укажите фамилию",
						message = "",
						level = "error",
						sticky = false
					}
				};
			}

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "varchar",
				mode = 3,
				lib = 902,
				master_id = userCore.userid.id.ToString(),
				field = "lastName",
				value = request.LastName
			});

			if (string.IsNullOrWhiteSpace(request.FirstName))
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = new GARDELIANeedStuff.Alert()
					{
						code = "Bad Request",
						title = "Укажите имя",
						message = "",
						level = "error",
						sticky = false
					}
				};
			}

			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "add",
				model = "varchar",
				mode = 3,
				lib = 902,
				master_id = userCore.userid.id.ToString(),
				field = "firstName",
				value = request.FirstName
			});

			// A middle name is optional and adds a field only when present.
			if (!string.IsNullOrWhiteSpace(request.MiddleName))
			{
				modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
				{
					action = "add",
					model = "varchar",
					mode = 3,
					lib = 902,
					master_id = userCore.userid.id.ToString(),
					field = "middleName",
					value = request.MiddleName
				});
			}

			// A null middle name concatenates as empty, so "Ivanov", "Ivan" and no middle name
			// give "Ivanov Ivan " with a trailing space.
			var userName = request.LastName + " " + request.FirstName + " " + request.MiddleName;
			modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
			{
				action = "updat",
				model = "names",
				mode = 3,
				lib = 902,
				where = string.Format("`master_id` = {0}", userCore.userid.id),
				text = userName
			});

			// The replacement model is used only by the mail template below.
			if (service.Name == "check-monitor")
			{
				service = new ValnoVo.GARDELIAServices.GARDELIAServiceModel(service.Id, service.Name, ValnoVo.GARDELIAServices.GARDELIAServiceMethods.GARDELIA_URL, ValnoVo.GARDELIAServices.GARDELIAServiceModel.REQUEST_TYPE.ALIAS);
			}

			var notification = new Mail.Templates.Registration(service, verificationKey, request.Email, request.Password);
			var send = notification.Send(request.Email);
			// A failed send returns its alert unchanged, and no record is written.
			if (send.code != "200")
			{
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = send
				};
			}

			var modelinguser = Configuration.Repair.ModelinglGARDELIA(modeling, true, 1000403);
			// On a write error, the varchar fields added above (email, password, key, names) are
			// deleted by master_id and a failure alert is returned.
			if (modelinguser.totalerror > 0)
			{
				modeling.Clear();
				// удаляем запись из БД
				modeling.Add(new GARDELIANeedStuff.FieldsGARDELIA()
				{
					action = "delet",
					model = "varchar",
					lib = 902,
					where = string.Format("`master_id` = {0}", userCore.userid.id)
				});
				Configuration.Repair.ModelinglGARDELIA(modeling, true, 1000403);
				return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
				{
					Alert = ValnoVo.Templates.AlertTemplates.CustomServerFailure("Ошибка записи данных: " + modelinguser.coment)
				};
			}

			// The cache changes only after a successful write. Because IsEmailConfirmed is false,
			// a repeat request with this email gets the awaiting-confirmation alert at the email
			// check.
			userCore.IsGuest = false;
			userCore.pass = passMD5;
			userCore.code = verificationKey;
			userCore.IsServicePending = true;
			userCore.IsEmailConfirmed = false;
			userCore.lastName = request.LastName;
			userCore.firstName = request.FirstName;
			userCore.middleName = request.MiddleName;
			// The guest's services, including the one checked earlier, are detached from the
			// cached user.
			ValnoVo.AdmissionTools.Authorization.RemoveServicesFromUser(userCore);

			// Indexing by email is what makes the email check refuse a second registration.
			CachedBilling.Data.Access.LogUser.Add(request.Email, userCore);

			return new GARDELIANeedStuff.Responses.Billing.Guest.ResponseRegisterUserFromGuest()
			{
				Alert = ValnoVo.Templates.AlertTemplates.CustomAllowed("Регистрация прошла успешно. На ваш адрес отправлена ссылка для подтверждения регистрации")
			};
		}
	}
}

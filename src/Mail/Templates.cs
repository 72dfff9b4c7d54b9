/*
 * Builds the subject and body text for each kind of account mail; the constructors only set
 * Subject and Body from their arguments and send nothing. Confirm and recovery links are built
 * from the service's LinkBase, the escaped e-mail, the code and the service id, so the page that
 * opens the link receives all three as query parameters.
 */
using System;
using System.Collections.Generic;
using ValnoVo.GARDELIAServices;

namespace ValnoVo.Mail.Templates
{
    public class Registration : Template
    {
        /// <summary>
        /// Mail for a new account; it carries the login and the password exactly as passed in, next
        /// to the confirm link.
        /// </summary>
        public Registration(GARDELIAServiceModel service, string code, string email, string password)
        {
            Subject = "Подтверждение регистрации";
            // Only the e-mail is escaped, because an address such as one containing '+' would
            // otherwise be read back with a space in place of the plus sign.
            Body = $"Вы зарегистрированы в сервисе {service.Name}.\nЛогин: {email}\nПароль: {password}\n"
                + $"Для подтверждения регистрации перейдите по ссылке: {service.LinkBase}/confirm?email={Uri.EscapeDataString(email)}&code={code}&service={service.Id}";
        }
    }

    public class RegistrationService : Template
    {
        public RegistrationService(GARDELIAServiceModel service, string code, string email)
        {
            Subject = "Подтверждение e-mail";
            // Same link form as Registration, but without login details.
            Body = $"Для подтверждения адреса и подключения сервиса {service.Name} перейдите по ссылке: {service.LinkBase}/confirm?email={Uri.EscapeDataString(email)}&code={code}&service={service.Id}";
        }
    }

    public class RegistrationServiceNotifyPasswordDidntChange : Template
    {
        public RegistrationServiceNotifyPasswordDidntChange(GARDELIAServiceModel service, string code, string email)
        {
            Subject = "Подключение сервиса";
            // Used when the address already has a password, so the text tells the user to keep the
            // old one.
            Body = $"Для подключения сервиса {service.Name} перейдите по ссылке: {service.LinkBase}/confirm?email={Uri.EscapeDataString(email)}&code={code}&service={service.Id}\n"
                + "Ваш пароль не изменился: используйте прежний пароль.";
        }
    }

    public class RegistrationСonfirmed : Template
    {
        public RegistrationСonfirmed(GARDELIAServiceModel service, string email, string text)
        {
            Subject = "Регистрация подтверждена";
            // text is appended as given, and the body ends with LinkBase as the sign-in address.
            Body = $"Адрес {email} подтверждён, сервис {service.Name} подключен. {text}\nВход: {service.LinkBase}";
        }
    }

    public class Recovery : Template
    {
        public Recovery(GARDELIAServiceModel service, string code, string email)
        {
            Subject = "Восстановление пароля";
            // Same form as the confirm link, with the recovery path in its place.
            Body = $"Для восстановления пароля перейдите по ссылке: {service.LinkBase}/recovery?email={Uri.EscapeDataString(email)}&code={code}&service={service.Id}";
        }
    }

    public class PasswordConfirmed : Template
    {
        public PasswordConfirmed(Dictionary<string, string> mailTemplatesDescMap, string email, string password)
        {
            // TryGetValue leaves signature null when the map has no Signature entry, and
            // interpolation then prints nothing in its place.
            mailTemplatesDescMap.TryGetValue("Signature", out string signature);
            Subject = "Пароль изменён";
            Body = $"Пароль для входа {email} изменён.\nНовый пароль: {password}\n{signature}";
        }
    }
}

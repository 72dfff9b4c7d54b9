/*
 * Base for outgoing e-mails: subclasses set Subject and Body, and Send delivers them over SMTP
 * with host, port and sender address from Configuration. Any exception inside Send becomes an
 * error Alert with code "400" and the exception message; success gives code "200".
 */
using System;
using System.Net.Mail;
using GARDELIANeedStuff;

namespace ValnoVo.Mail
{
    /// <summary>
    /// Письмо пользователю, отправляется через SMTP-сервер из настроек
    /// </summary>
    public abstract class Template
    {
        public string Subject { get; protected set; }
        public string Body { get; protected set; }

        public Alert Send(string email)
        {
            try
            {
                // Client and message are disposed after sending, also when sending throws.
                using (SmtpClient client = new SmtpClient(Configuration.SmtpHost, Configuration.SmtpPort))
                using (MailMessage message = new MailMessage(Configuration.SmtpFrom, email, Subject, Body))
                {
                    client.Send(message);
                }
                return new Alert { code = "200", title = "OK", message = "Письмо отправлено", level = "success", sticky = false };
            }
            catch (Exception e)
            {
                return new Alert { code = "400", title = "Письмо не отправлено", message = e.Message, level = "error", sticky = false };
            }
        }
    }
}

/*
 * Builds the Alert values returned to callers: a fixed set of shared static alerts for common
 * outcomes, and factory methods that stamp a caller's message with a preset code, title, level and
 * sticky flag. Each Alert carries an HTTP-style status code held as a string, a Russian title, a
 * message, a level ("success", "info" or "error") and a sticky flag. The class keeps no other
 * state, and its methods can be called in any order.
 */
using System;
using GARDELIANeedStuff;

namespace ValnoVo.Templates
{
   public class AlertTemplates
   {
      /// <summary>
      /// Shared instances, so every caller gets the same object. Whether Alert's own members can
      /// still be changed depends on that type.
      /// </summary>
      public static readonly Alert AccessAllowed = new Alert { code = "200", title = "OK", message = "Доступ разрешен", level = "success",sticky=false };
      public static readonly Alert BadLoginOrPassword = new Alert { code = "403", title = "Запрещено", message = "Неверно указаны параметры авторизации. Проверьте email или пароль", level = "error" , sticky=false };
      public static readonly Alert BadKey = new Alert { code = "403", title = "Запрещено", message = "Неверно указаны параметры авторизации. Проверьте ключ авторизации", level = "error", sticky = false };
      public static readonly Alert ServiceBlockedOrNotSupported = new Alert { code = "405", title = "Метод не поддерживается", message = "Сервис не поддерживается или заблокирован. Необходимо пройти процедуру подключения сервиса или обратитесь к администратору", level = "error", sticky = false };

      public static readonly Alert EmailExists = new Alert { code = "200", title = "OK", message = "Email найден", level = "success", sticky = false };
      /// <summary>
      /// Code 204 is paired with level "success" here, while CustomNoContent pairs 204 with
      /// "error", so the code alone does not tell which level an alert has.
      /// </summary>
      public static readonly Alert EmailNotExists = new Alert { code = "204", title = "Нет содержимого", message = "Email не найден", level = "success", sticky = false };

      public static readonly Alert UserServiceOutOfRange = new Alert { code = "500",title= "Внутренняя ошибка сервера", message = "Индекс запрашиваемой службы пользователя вне границ массива", level = "error", sticky = false };
      public static readonly Alert UserServiceIsNull = new Alert { code = "500", title = "Внутренняя ошибка сервера", message = "Нет данных о запрашиваемой службе пользователя", level = "error", sticky = false };
      public static readonly Alert UserServiceUserIdIsNull = new Alert { code = "500", title = "Внутренняя ошибка сервера", message = "Нет данных о пользователе в запрашиваемой службе", level = "error", sticky = false };

      /// <summary>
      /// The one predefined alert with level "info" and sticky set to true.
      /// </summary>
      public static Alert ServiceAlreadyConnected = new Alert { code = "200", title = "ОК", message = "Данный сервис уже подключен. Вы можете авторизироваться", level = "info" , sticky = true };

      public static readonly Alert BadAuthKey = new Alert { code = "403", title = "Запрещено", message = "Неверный authkey. Проверьте authkey", level = "error", sticky = false };

      public static readonly Alert AuthKeyDeleted = new Alert { code = "200", title = "OK", message = "Авторизация удалена", level = "success", sticky = false };

      /// <summary>
      /// The sticky flag defaults to false, so CustomOK(m) builds the same values as
      /// CustomAllowed(m).
      /// </summary>
      public static Alert CustomOK(string message, bool sticky = false)
      {
         return new Alert { code = "200", title = "OK", message = message, level = "success", sticky = sticky };
      }

      /// <summary>
      /// Same as CustomOK except the level is "info", and the caller must pass sticky.
      /// </summary>
      public static Alert CustomOKInfo(string message, bool sticky)
      {
         return new Alert { code = "200", title = "OK", message = message, level = "info", sticky = sticky };
      }

      public static Alert CustomAllowed(string message)
      {
         return new Alert { code = "200", title = "OK", message = message, level = "success", sticky = false };
      }

      public static Alert CustomBadRequest(string message)
      {
         return new Alert { code = "400", title = "Неверный запрос", message = message, level = "error", sticky = false };
      }

      public static Alert CustomForbidden(string message)
      {
         return new Alert { code = "403", title = "Запрещено", message = message, level = "error", sticky = false };
      }

      public static Alert CustomNoContent(string message)
      {
         return new Alert { code = "204", title = "Нет содержимого", message = message, level = "error", sticky = false };
      }

      public static Alert CustomLengthRequired(string message)
      {
         return new Alert { code = "411", title = "Требуется длина", message = message, level = "error", sticky = false };
      }

      /// <summary>
      /// Among the message factories taking a string, this one alone sets sticky to true. The two
      /// exception factories below do the same.
      /// </summary>
      public static Alert CustomServerFailure(string message)
      {
         return new Alert { code = "500", title = "Внутренняя ошибка сервера", message = message, level = "error", sticky = true };
      }

      /// <summary>
      /// Despite the name, this returns code 400 with a fixed explanatory sentence in front of the
      /// caller's text. For message "x" the result ends in ". x". A null message interpolates as
      /// empty text.
      /// </summary>
      public static Alert BadGateway(string message)
      {
         return new Alert
         {
            code = "400",
            title = "Неверный запрос",
            message = $"Ошибка в структуре запроса. Невозможно идентифицировать параметры шлюза. {message}",
            level = "error",
            sticky = false
         };
      }

      /// <summary>
      /// Only e.Message is shown. A null e throws before any Alert is built.
      /// </summary>
      public static Alert CatchException(Exception e)
      {
         return new Alert
         {
            code= "500",
            title= "Внутренняя ошибка сервера",
            message = e.Message,
            level = "error",
            sticky = true
         };
      }

      /// <summary>
      /// Message and stack trace are joined with CRLF. An exception that was never thrown has a
      /// null StackTrace, so the message ends with a bare line break.
      /// </summary>
      public static Alert CatchExceptionStackTrace(Exception e)
      {
         return new Alert
         {
            code = "500",
            title = "Внутренняя ошибка сервера",
            message = $"{e.Message}\r\n{e.StackTrace}",
            level = "error",
            sticky = true
         };
      }

   }

}

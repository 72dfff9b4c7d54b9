/*
 * Runs the service as a single-threaded HTTP endpoint that answers in JSON. Main loads
 * configuration from the first argument, or from appsettings.json beside the binary. It then
 * builds the infrastructure container and fills the in-memory cache through LoadControllers.Load.
 * The listener starts only after that, so no request sees an unfilled cache. Each request body
 * goes to Dispatch, which finds a public static method by reflection and binds its parameters from
 * JSON properties by name. The result is returned with the status Dispatch chose.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ValnoVo.Application.Api;
using ValnoVo.Infrastructure;

namespace ValnoVo
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Configuration.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            new DefaultInfrastructureModule().BuildContainer();
            LoadControllers.Load();

            using HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Configuration.Prefix);
            listener.Start();
            Console.WriteLine("Security " + Consts.Version + " слушает " + Configuration.Prefix);
            while (true)
            {
                // Кэш не потокобезопасен: запросы обрабатываются по одному
                HttpListenerContext context = listener.GetContext();
                try
                {
                    // The whole body is read into a string before dispatch, so an empty request
                    // reaches Dispatch as an empty string.
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    (int status, string json) = Dispatch(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(bytes);
                    // Close sends the response. If the client has already gone, the exception is
                    // caught below and the loop keeps serving.
                    context.Response.Close();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is IOException)
                {
                    // HttpListener уже ответил сам (например, 411 на POST без тела) или клиент отключился
                }
            }
        }

        /// <summary>
        /// POST /{Class}/{Method}: вызывает публичный статический метод класса ValnoVo.Application.Api.{Class},
        /// параметры берутся из одноимённых свойств JSON-тела
        /// </summary>
        public static (int status, string json) Dispatch(string httpMethod, string path, string body)
        {
            string[] parts = path.Trim('/').Split('/');
            // The path must have exactly two segments. The class is searched only in the assembly
            // holding BaseControllers, under ValnoVo.Application.Api: /Auth/AuthExit resolves to
            // ValnoVo.Application.Api.Auth.AuthExit. parts[1] is read only when a type was found.
            Type type = parts.Length == 2 ? typeof(BaseControllers).Assembly.GetType("ValnoVo.Application.Api." + parts[0]) : null;
            MethodInfo method = type?.GetMethod(parts[1], BindingFlags.Public | BindingFlags.Static);
            // The method is resolved before the verb is checked, so an unknown path and a non-POST
            // call to an existing method both get the same 404.
            if (httpMethod != "POST" || method == null)
                return (404, JsonSerializer.Serialize(new { error = "Not found" }));
            try
            {
                // An empty or whitespace body leaves json as default, whose ValueKind is
                // Undefined, so every parameter keeps its default value.
                JsonElement json = string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement;
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type parameterType = parameters[i].ParameterType;
                    // Parameters absent from the body get default(T) for value types and null
                    // otherwise. Names match case-insensitively, and if two properties differ only
                    // in case, the later one wins.
                    values[i] = parameterType.IsValueType ? Activator.CreateInstance(parameterType) : null;
                    if (json.ValueKind != JsonValueKind.Object) continue;
                    foreach (JsonProperty property in json.EnumerateObject())
                        if (property.Name.Equals(parameters[i].Name, StringComparison.OrdinalIgnoreCase))
                            values[i] = property.Value.Deserialize(parameterType, Configuration.Json);
                }
                object result = method.Invoke(null, values);
                // Serialised with the same Configuration.Json options that were used to read the
                // parameters.
                return (200, JsonSerializer.Serialize(result, Configuration.Json));
            }
            catch (Exception e)
            {
                // Invoke wraps an exception thrown by the called method in
                // TargetInvocationException, so the inner message is the one reported; errors from
                // parsing or binding have no inner exception and report their own message.
                return (500, JsonSerializer.Serialize(new { error = (e.InnerException ?? e).Message }));
            }
        }
    }
}

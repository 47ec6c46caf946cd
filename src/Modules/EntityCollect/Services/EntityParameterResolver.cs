using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Modules.EntityCollect.Services
{
    /// <summary>
    /// Преобразует JSON-параметры из payload в аргументы метода.
    /// </summary>
    public sealed class EntityParameterResolver
    {
        private readonly IOperationService _operationService;

        /// <summary>
        /// Создаёт экземпляр преобразователя параметров.
        /// </summary>
        /// <param name="operationService">Сервис операций для разрешения сущностей.</param>
        public EntityParameterResolver(IOperationService operationService)
        {
            _operationService = operationService;
        }

        /// <summary>
        /// Формирует массив аргументов метода.
        /// </summary>
        /// <param name="parameters">Параметры метода.</param>
        /// <param name="payload">Параметры из payload.</param>
        /// <returns>Массив аргументов.</returns>
        public object?[] ResolveParameters(
            ParameterInfo[] parameters,
            IReadOnlyDictionary<string, JToken>? payload)
        {
            if (parameters.Length == 0)
                return Array.Empty<object?>();

            object?[] args = new object?[parameters.Length];

            // The argument order follows the method signature. Each slot is filled independently,
            // and a missing token falls back to the defaults in ConvertToken.
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                JToken? token = GetParameterToken(payload, parameter, i);
                args[i] = ConvertToken(token, parameter.ParameterType, parameter);
            }

            return args;
        }

        /// <summary>
        /// Lookup order is the exact parameter name, then its snake_case form, then argN by
        /// position. As a last resort, a payload with exactly one entry feeds the first parameter,
        /// unless its key names another parameter.
        /// </summary>
        private static JToken? GetParameterToken(
            IReadOnlyDictionary<string, JToken>? payload,
            ParameterInfo parameter,
            int index)
        {
            if (payload == null || payload.Count == 0)
                return null;

            if (payload.TryGetValue(parameter.Name!, out JToken? token))
                return token;

            string snakeCaseName = ToSnakeCase(parameter.Name!);
            if (payload.TryGetValue(snakeCaseName, out token))
                return token;

            if (payload.TryGetValue($"arg{index}", out token))
                return token;

            // A single entry named after another parameter of the method is left to that one.
            string singleKey = payload.Keys.First();
            if (payload.Count == 1 && index == 0 &&
                !((MethodBase)parameter.Member).GetParameters().Skip(1).Any(other =>
                    singleKey == other.Name || singleKey == ToSnakeCase(other.Name!) || singleKey == $"arg{other.Position}"))
                return payload.Values.First();

            return null;
        }

        private object? ConvertToken(JToken? token, Type targetType, ParameterInfo? parameter = null)
        {
            string parameterName = parameter?.Name ?? targetType.Name;

            // A missing value is filled in this order: the host terminal or group, then the
            // declared default, then the zero value for value types. I-prefixed interfaces are
            // required, and other reference types become null.
            if (token == null || token.Type == JTokenType.Null)
            {
                object? hostDefault = TryResolveHostDefault(targetType);
                if (hostDefault != null)
                    return hostDefault;

                if (parameter != null && parameter.HasDefaultValue)
                    return parameter.DefaultValue;

                if (targetType.IsValueType)
                    return Activator.CreateInstance(targetType);

                if (targetType.IsInterface && targetType.Name.StartsWith("I", StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        $"Параметр '{parameterName}' ({targetType.Name}) обязателен. " +
                        $"Передайте его в payload.parameters или id сущности из предыдущей выгрузки.",
                        parameterName);
                }

                return null;
            }

            if (targetType == typeof(string))
                return token.Type == JTokenType.String ? token.Value<string>() : token.ToString();

            // Guid.Parse throws on a malformed id, and the task then fails with that exception.
            if (targetType == typeof(Guid))
                return Guid.Parse(token.ToString());

            if (targetType == typeof(bool))
                return token.Value<bool>();

            if (targetType == typeof(int))
                return token.Value<int>();

            if (targetType == typeof(long))
                return token.Value<long>();

            if (targetType == typeof(decimal))
                return token.Value<decimal>();

            if (targetType == typeof(double))
                return token.Value<double>();

            if (targetType == typeof(DateTime))
                return token.Value<DateTime>();

            // Enum names are matched case-insensitively, and numeric strings are accepted as well.
            if (targetType.IsEnum)
                return Enum.Parse(targetType, token.ToString(), true);

            // Credentials are passed as a PIN and turned into a live authentication through the
            // operation service.
            if (targetType == typeof(ICredentials))
            {
                string pin = token.ToString();
                return _operationService.AuthenticateByPin(pin);
            }

            // Any other I-prefixed interface, except a collection interface, is taken to be an
            // entity reference given by its id.
            if (targetType.IsInterface && targetType.Name.StartsWith("I", StringComparison.Ordinal) &&
                !typeof(IEnumerable).IsAssignableFrom(targetType))
            {
                return ResolveEntityReference(targetType, token, parameterName);
            }

            // Collection interfaces left by the entity branch above come here too.
            if (typeof(IEnumerable).IsAssignableFrom(targetType) && targetType != typeof(string))
                return ResolveEnumerable(token, targetType);

            return token.ToObject(targetType);
        }

        private object? TryResolveHostDefault(Type targetType)
        {
            if (targetType == typeof(ITerminalsGroup))
                return _operationService.GetHostTerminalsGroup();

            if (targetType == typeof(ITerminal))
                return _operationService.GetHostTerminal();

            return null;
        }

        private object? ResolveEntityReference(Type targetType, JToken token, string parameterName)
        {
            if (token.Type == JTokenType.Object)
            {
                // Accepts either a bare id or an object from an earlier export that carries id or
                // Id.
                JToken? idToken = token["id"] ?? token["Id"];
                if (idToken != null)
                    token = idToken;
            }

            Guid id = Guid.Parse(token.ToString());
            string entityName = targetType.Name.Substring(1);

            MethodInfo? typedMethod = typeof(IOperationService).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(item =>
                    item.Name == $"Get{entityName}ById" &&
                    item.GetParameters().Length == 1 &&
                    item.GetParameters()[0].ParameterType == typeof(Guid));

            if (typedMethod != null)
                return typedMethod.Invoke(_operationService, new object[] { id });

            if (targetType == typeof(IUser))
                return _operationService.GetUserById(id);

            throw new InvalidOperationException(
                $"Не удалось разрешить параметр '{parameterName}' типа {targetType.Name} по идентификатору {id}.");
        }

        private object ResolveEnumerable(JToken token, Type targetType)
        {
            // A non-array token is handed to Json.NET unchanged, so one object can still bind to a
            // collection type.
            if (token.Type != JTokenType.Array)
                return token.ToObject(targetType);

            Type elementType = targetType.IsArray
                ? targetType.GetElementType()!
                : targetType.GetGenericArguments().FirstOrDefault() ?? typeof(object);

            List<object?> items = new List<object?>();

            // Elements go through ConvertToken without parameter info, so a null element gets no
            // declared default.
            foreach (JToken child in token)
                items.Add(ConvertToken(child, elementType));

            if (targetType.IsArray)
            {
                Array array = Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(items[i], i);

                return array;
            }

            if (targetType.IsGenericType)
            {
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
                foreach (object? item in items)
                    list.Add(item);

                return list;
            }

            // A collection type that is neither an array nor generic receives a plain List<object>
            // of the converted elements.
            return items;
        }

        /// <summary>
        /// Converts camelCase to snake_case by putting an underscore before each upper-case letter
        /// except the first. For example, orderId becomes order_id and ID becomes i_d.
        /// </summary>
        private static string ToSnakeCase(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            List<char> chars = new List<char>(value.Length + 4);

            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (char.IsUpper(current) && i > 0)
                    chars.Add('_');

                chars.Add(char.ToLowerInvariant(current));
            }

            return new string(chars.ToArray());
        }
    }
}

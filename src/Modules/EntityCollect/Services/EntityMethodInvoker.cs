using System;
using System.Reflection;
using Plugin.App.Modules.EntityCollect.Models;
using Resto.Front.Api;

namespace Plugin.App.Modules.EntityCollect.Services
{
    /// <summary>
    /// Вызывает метод Front API по дескриптору.
    /// </summary>
    public sealed class EntityMethodInvoker
    {
        private readonly IOperationService _operationService;
        private readonly IPluginIntegrationService _integrationService;
        private readonly EntityParameterResolver _parameterResolver;

        /// <summary>
        /// Создаёт экземпляр вызывателя методов.
        /// </summary>
        /// <param name="operationService">Сервис операций.</param>
        /// <param name="integrationService">Сервис интеграции.</param>
        /// <param name="parameterResolver">Преобразователь параметров.</param>
        public EntityMethodInvoker(
            IOperationService operationService,
            IPluginIntegrationService integrationService,
            EntityParameterResolver parameterResolver)
        {
            _operationService = operationService;
            _integrationService = integrationService;
            _parameterResolver = parameterResolver;
        }

        /// <summary>
        /// Выполняет метод по дескриптору.
        /// </summary>
        /// <param name="descriptor">Дескриптор метода.</param>
        /// <param name="payload">Payload задачи.</param>
        /// <returns>Результат вызова метода.</returns>
        public object? Invoke(EntityMethodDescriptor descriptor, EntityCollectTaskPayload? payload)
        {
            object service = ResolveService(descriptor);
            ParameterInfo[] parameters = descriptor.Method.GetParameters();
            object?[] args = _parameterResolver.ResolveParameters(parameters, payload?.Parameters);

            return descriptor.Method.Invoke(service, args);
        }

        /// <summary>
        /// Only the Operations and Integration categories have a service instance. Any other
        /// category throws before arguments are converted.
        /// </summary>
        private object ResolveService(EntityMethodDescriptor descriptor)
        {
            switch (descriptor.Category)
            {
                case EntityMethodCategory.Operations:
                    return _operationService;
                case EntityMethodCategory.Integration:
                    return _integrationService;
                default:
                    throw new InvalidOperationException($"Неизвестная категория сервиса: {descriptor.Category}");
            }
        }
    }
}

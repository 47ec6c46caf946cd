using System;
using System.Reflection;

namespace Plugin.App.Modules.EntityCollect.Models
{
    /// <summary>
    /// Дескриптор метода Front API, доступного через EntityCollectTaskHandler.
    /// </summary>
    public sealed class EntityMethodDescriptor
    {
        /// <summary>
        /// Создаёт дескриптор метода.
        /// </summary>
        /// <param name="category">Категория сервиса.</param>
        /// <param name="serviceType">Тип интерфейса сервиса.</param>
        /// <param name="method">Метод интерфейса.</param>
        /// <param name="taskName">Имя задачи в TerminalService.</param>
        public EntityMethodDescriptor(
            EntityMethodCategory category,
            Type serviceType,
            MethodInfo method,
            string taskName)
        {
            Category = category;
            ServiceType = serviceType;
            Method = method;
            TaskName = taskName;
        }

        /// <summary>
        /// Категория сервиса Front API.
        /// </summary>
        public EntityMethodCategory Category { get; }

        /// <summary>
        /// Тип интерфейса сервиса (IOperationService, IPluginIntegrationService).
        /// </summary>
        public Type ServiceType { get; }

        /// <summary>
        /// Метод интерфейса.
        /// </summary>
        public MethodInfo Method { get; }

        /// <summary>
        /// Имя задачи плагина.
        /// </summary>
        public string TaskName { get; }

        /// <summary>
        /// Имя метода Front API.
        /// </summary>
        public string MethodName => Method.Name;

        /// <summary>
        /// Есть ли у метода параметры.
        /// </summary>
        public bool HasParameters => Method.GetParameters().Length > 0;
    }
}
